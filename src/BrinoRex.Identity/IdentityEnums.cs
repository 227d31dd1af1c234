namespace BrinoRex.Identity;

/// <summary>How users sign in.</summary>
public enum AuthenticationMode
{
    OpenIdConnect,
    Mock,
    Hybrid
}

/// <summary>Where profile data is kept.</summary>
public enum ProfileStorageMode
{
    /// <summary>
    /// LocalOnly is the zero value and the default of IdentityOptions.ProfileStorage.
    /// </summary>
    LocalOnly,
    RemoteApi,
    Hybrid
}

/// <summary>Where a token is kept.</summary>
public enum TokenStorage
{
    /// <summary>
    /// Memory is the zero value, so AccessTokenStorage defaults to it.
    /// </summary>
    Memory,
    SessionStorage,
    LocalStorage,
    ProtectedBrowserStorage
}

/// <summary>When tokens are refreshed.</summary>
public enum TokenRefreshStrategy
{
    Proactive
}

/// <summary>How permissions are resolved.</summary>
public enum PermissionModel
{
    /// <summary>
    /// RBAC is the zero value and the default of AuthorizationOptions.Model.
    /// </summary>
    RBAC,
    ABAC,
    Hybrid
}

/// <summary>How a sync conflict is settled.</summary>
public enum ConflictResolution
{
    LastWriteWins
}

/// <summary>How the current tenant is found.</summary>
public enum TenantResolutionStrategy
{
    /// <summary>
    /// UserSelection is the zero value and the default of MultiTenantOptions.ResolutionStrategy.
    /// </summary>
    UserSelection,
    TokenClaim,
    Subdomain,
    PathSegment,
    Header,
    Cookie
}

/// <summary>What a user may do while offline.</summary>
public enum OfflineAccessLevel
{
    /// <summary>
    /// Both offline option classes default to ReadOnly.
    /// </summary>
    None,
    ReadOnly
}
