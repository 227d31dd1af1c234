namespace BrinoRex.Identity.Admin.Providers;

using BrinoRex.Identity.Admin.Models;

/// <summary>
/// Factory for creating admin providers based on server type
/// </summary>
public interface IAdminProviderFactory
{
    /// <summary>
    /// Create a provider for the specified server type
    /// </summary>
    IAdminProvider CreateProvider(AdminServer server);
    
    /// <summary>
    /// Check if a provider type is available
    /// </summary>
    bool IsProviderAvailable(ServerType serverType);
    
    /// <summary>
    /// Register a provider factory function
    /// </summary>
    void RegisterProvider(ServerType serverType, Func<AdminServer, IAdminProvider> factory);
}
