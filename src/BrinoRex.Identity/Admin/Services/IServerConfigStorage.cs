namespace BrinoRex.Identity.Admin.Services;

using System.Collections.Generic;
using System.Threading.Tasks;
using BrinoRex.Identity.Admin.Models;

/// <summary>
/// Storage abstraction for server configurations.
/// </summary>
public interface IServerConfigStorage
{
    /// <summary>
    /// Loads all server configurations.
    /// </summary>
    /// <returns>List of servers.</returns>
    Task<List<AdminServer>> LoadServersAsync();

    /// <summary>
    /// Saves all server configurations.
    /// </summary>
    /// <param name="servers">Servers to save.</param>
    Task SaveServersAsync(List<AdminServer> servers);

    /// <summary>
    /// Adds a new server configuration.
    /// </summary>
    /// <param name="server">The server to add.</param>
    Task AddServerAsync(AdminServer server);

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
}
