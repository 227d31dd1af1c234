namespace BrinoRex.Identity.Admin.Services;

using BrinoRex.Identity.Admin.Models;

/// <summary>
/// Interface for storing admin server configurations
/// </summary>
public interface IAdminConfigStorage
{
    /// <summary>
    /// Get all server configurations
    /// </summary>
    Task<List<AdminServer>> GetServersAsync();
    
    /// <summary>
    /// Save server configuration
    /// </summary>
    Task SaveServerAsync(AdminServer server);
    
    /// <summary>
    /// Delete server configuration
    /// </summary>
    Task DeleteServerAsync(string serverId);
    
    /// <summary>
    /// Get the default server
    /// </summary>
    Task<AdminServer?> GetDefaultServerAsync();
    
    /// <summary>
    /// Set the default server
    /// </summary>
    Task SetDefaultServerAsync(string serverId);
    
    /// <summary>
    /// Get server by ID
    /// </summary>
    Task<AdminServer?> GetServerAsync(string serverId);

    /// <summary>
    /// Get the last selected server ID (persisted across page refreshes)
    /// </summary>
    Task<string?> GetLastSelectedServerIdAsync();

    /// <summary>
    /// Save the last selected server ID
    /// </summary>
    Task SetLastSelectedServerIdAsync(string? serverId);

    /// <summary>
    /// Get the last selected realm for a specific server
    /// </summary>
    Task<string?> GetLastSelectedRealmAsync(string serverId);

    /// <summary>
    /// Save the last selected realm for a specific server
    /// </summary>
    Task SetLastSelectedRealmAsync(string serverId, string? realm);
}
