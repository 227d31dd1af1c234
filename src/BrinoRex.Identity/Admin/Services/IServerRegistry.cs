namespace BrinoRex.Identity.Admin.Services;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrinoRex.Identity.Admin.Models;

/// <summary>
/// Registry for managing server configurations.
/// Used by the Admin Desktop app to store and manage connections to multiple BrinoRex Auth servers.
/// </summary>
public interface IServerRegistry
{
    #region Read Operations

    /// <summary>
    /// Gets all registered server configurations.
    /// </summary>
    /// <returns>List of all servers.</returns>
    Task<List<AdminServer>> GetAllServersAsync();

    /// <summary>
    /// Gets a server by its unique ID.
    /// </summary>
    /// <param name="serverId">The server ID.</param>
    /// <returns>The server configuration, or null if not found.</returns>
    Task<AdminServer> GetServerAsync(string serverId);

    #endregion

    #region Write Operations

    /// <summary>
    /// Adds a new server configuration.
    /// </summary>
    /// <param name="server">The server to add.</param>
    /// <returns>The added server with generated ID.</returns>
    Task<AdminServer> AddServerAsync(AdminServer server);

    /// <summary>
    /// Updates an existing server configuration.
    /// </summary>
    /// <param name="server">The server to update.</param>
    Task UpdateServerAsync(AdminServer server);

    /// <summary>
    /// Removes a server configuration.
    /// </summary>
    /// <param name="serverId">The server ID to remove.</param>
    Task RemoveServerAsync(string serverId);

    #endregion

    #region Default Server

    /// <summary>
    /// Gets the default/active server configuration.
    /// </summary>
    /// <returns>The default server, or null if none set.</returns>
    Task<AdminServer> GetDefaultServerAsync();

    /// <summary>
    /// Sets the default/active server.
    /// </summary>
    /// <param name="serverId">The server ID to set as default.</param>
    Task SetDefaultServerAsync(string serverId);

    #endregion

    #region Connection

    /// <summary>
    /// Tests connectivity to a server.
    /// </summary>
    /// <param name="server">The server configuration to test.</param>
    /// <returns>Connection test result.</returns>
    Task<ConnectionTestResult> TestConnectionAsync(AdminServer server);

    /// <summary>
    /// Tests connectivity to a server by ID.
    /// </summary>
    /// <param name="serverId">The server ID to test.</param>
    /// <returns>Connection test result.</returns>
    Task<ConnectionTestResult> TestConnectionAsync(string serverId);

    #endregion

    #region Events

    /// <summary>
    /// Event raised when servers are added, updated, or removed.
    /// </summary>
    event Action ServersChanged;

    #endregion
}
