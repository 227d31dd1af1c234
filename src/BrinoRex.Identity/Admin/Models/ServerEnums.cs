namespace BrinoRex.Identity.Admin.Models;

/// <summary>
/// Server type enumeration
/// </summary>
public enum ServerType
{
    /// <summary>
    /// Keycloak server
    /// </summary>
    Keycloak,
    
    /// <summary>
    /// BrinoRex.SharedProfile.Server (shared profile server, sync layer)
    /// </summary>
    SharedProfile,
    
    /// <summary>
    /// BrinoRex App Server (user profile service)
    /// </summary>
    BrinoRexApp,
    
    /// <summary>
    /// Local mock server for development
    /// </summary>
    Mock,

    /// <summary>
    /// BrinoRex.DataServer (generic schema/admin server)
    /// </summary>
    DataServer
}

/// <summary>
/// Authentication method for admin API access
/// </summary>
public enum AuthMethod
{
    /// <summary>
    /// No authentication required
    /// </summary>
    None,
    
    /// <summary>
    /// Bearer token authentication (e.g., JWT from login)
    /// </summary>
    Bearer,
    
    /// <summary>
    /// Basic authentication (username:password encoded)
    /// </summary>
    Basic,
    
    /// <summary>
    /// Username and password (forwarded to server login API)
    /// </summary>
    Password,
    
    /// <summary>
    /// OAuth2 client credentials
    /// </summary>
    ClientCredentials
}
