namespace BrinoRex.Identity;

/// <summary>
/// Configuration options for the identity system.
/// </summary>
public class IdentityOptions
{
    /// <summary>
    /// Authentication mode. Default is OpenID Connect.
    /// </summary>
    public AuthenticationMode Mode { get; set; } = AuthenticationMode.OpenIdConnect;

    /// <summary>
    /// OpenID Connect configuration. Required when Mode is OpenIdConnect.
    /// </summary>
    public OpenIdConnectOptions? OpenIdConnect { get; set; }

    /// <summary>
    /// How profile data is stored and synced.
    /// </summary>
    public ProfileStorageMode ProfileStorage { get; set; }

    /// <summary>
    /// Base URL for profile API. Required when ProfileStorage is RemoteApi or Hybrid.
    /// </summary>
    public string? ProfileApiEndpoint { get; set; }

    /// <summary>
    /// Whether to automatically sync user preferences.
    /// </summary>
    public bool AutoSyncPreferences { get; set; } = true;

    /// <summary>
    /// Offline mode configuration.
    /// </summary>
    public OfflineOptions Offline { get; set; } = new();

    /// <summary>
    /// Token storage configuration.
    /// </summary>
    public TokenStorageOptions TokenStorage { get; set; } = new();

    /// <summary>
    /// Authorization configuration.
    /// </summary>
    public AuthorizationOptions Authorization { get; set; } = new();

    /// <summary>
    /// Shared profile configuration.
    /// </summary>
    public SharedProfileOptions? SharedProfile { get; set; }

    /// <summary>
    /// Preferences storage configuration. Controls how theme, language, and other preferences are stored and synced.
    /// </summary>
    public BrinoRex.Identity.Preferences.PreferencesOptions? Preferences { get; set; }

    /// <summary>
    /// Multi-tenant configuration for applications supporting multiple organizations/tenants.
    /// When null, the application runs in single-tenant mode (default).
    /// </summary>
    /// <example>
    /// <code>
    /// new IdentityOptions
    /// {
    ///     MultiTenant = new MultiTenantOptions
    ///     {
    ///         Enabled = true,
    ///         ResolutionStrategy = TenantResolutionStrategy.TokenClaim,
    ///         ReloadOnSwitch = true
    ///     }
    /// }
    /// </code>
    /// </example>
    public MultiTenantOptions? MultiTenant { get; set; }
}

/// <summary>
/// OpenID Connect provider configuration.
/// </summary>
public class OpenIdConnectOptions
{
    /// <summary>
    /// Identity provider authority URL (e.g., "https://identity.example.com").
    /// </summary>
    public string? Authority { get; set; }

    /// <summary>
    /// Client ID registered with the identity provider.
    /// </summary>
    public string? ClientId { get; set; }

    /// <summary>
    /// Client secret for confidential clients (optional for public clients).
    /// </summary>
    public string? ClientSecret { get; set; }

    /// <summary>
    /// OAuth 2.0 scopes to request.
    /// </summary>
    public List<string> Scopes { get; set; } = ["openid", "profile", "email"];

    /// <summary>
    /// Response type (default: "code" for authorization code flow with PKCE).
    /// </summary>
    public string ResponseType { get; set; } = "code";

    /// <summary>
    /// Path for authentication callback (default: "/authentication/login-callback").
    /// </summary>
    public string CallbackPath { get; set; } = "/authentication/login-callback";

    /// <summary>
    /// Path for sign-out callback (default: "/authentication/logout-callback").
    /// </summary>
    public string SignedOutCallbackPath { get; set; } = "/authentication/logout-callback";

    /// <summary>
    /// URL to redirect after sign-out.
    /// </summary>
    public string? PostLogoutRedirectUri { get; set; }

    /// <summary>
    /// Additional parameters to send to the identity provider.
    /// </summary>
    public Dictionary<string, string>? AdditionalParameters { get; set; } = new();
}

/// <summary>
/// Multi-tenant configuration.
/// </summary>
public class MultiTenantOptions
{
    /// <summary>
    /// Whether multi-tenant support is enabled.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// How the current tenant is resolved.
    /// </summary>
    public TenantResolutionStrategy ResolutionStrategy { get; set; }

    /// <summary>
    /// API endpoint for tenant information.
    /// </summary>
    public string? TenantApiEndpoint { get; set; }

    /// <summary>
    /// Tenant ID used when none can be resolved.
    /// </summary>
    public string? DefaultTenantId { get; set; }

    /// <summary>
    /// Whether to reload the application when switching tenants.
    /// </summary>
    public bool ReloadOnSwitch { get; set; }

    /// <summary>
    /// Pattern used to resolve the tenant from the path.
    /// </summary>
    public string? PathPattern { get; set; }

    /// <summary>
    /// Name of the claim containing the tenant ID (default: "tenant_id").
    /// </summary>
    public string TenantIdClaimName { get; set; } = "tenant_id";

    /// <summary>
    /// Name of the query parameter containing the tenant ID (default: "tenant").
    /// </summary>
    public string QueryParameterName { get; set; } = "tenant";

    /// <summary>
    /// Name of the cookie containing the tenant ID (default: "X-Tenant-ID").
    /// </summary>
    public string CookieName { get; set; } = "X-Tenant-ID";

    /// <summary>
    /// Name of the header containing the tenant ID (default: "X-Tenant-ID").
    /// </summary>
    public string HeaderName { get; set; } = "X-Tenant-ID";
}

/// <summary>
/// Offline mode configuration.
/// </summary>
public class OfflineOptions
{
    /// <summary>
    /// Whether offline mode is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Grace period for accessing cached data after network loss.
    /// </summary>
    public TimeSpan GracePeriod { get; set; } = TimeSpan.FromHours(24);

    /// <summary>
    /// Level of access granted while offline.
    /// </summary>
    public OfflineAccessLevel AccessLevel { get; set; } = OfflineAccessLevel.ReadOnly;

    /// <summary>
    /// Whether to require online authentication for sensitive operations.
    /// </summary>
    public bool RequireOnlineForSensitiveOps { get; set; } = true;
}

/// <summary>
/// Token storage configuration.
/// </summary>
public class TokenStorageOptions
{
    /// <summary>
    /// Where to store access tokens.
    /// </summary>
    public TokenStorage AccessTokenStorage { get; set; }

    /// <summary>
    /// Where to store refresh tokens. Default is ProtectedBrowserStorage.
    /// </summary>
    public TokenStorage RefreshTokenStorage { get; set; } = TokenStorage.ProtectedBrowserStorage;

    /// <summary>
    /// Token refresh strategy.
    /// </summary>
    public TokenRefreshStrategy RefreshStrategy { get; set; } = TokenRefreshStrategy.Proactive;

    /// <summary>
    /// Time before expiry to trigger proactive refresh (default: 5 minutes).
    /// </summary>
    public TimeSpan RefreshBeforeExpiry { get; set; } = TimeSpan.FromMinutes(5);
}

/// <summary>
/// Authorization and claims configuration.
/// </summary>
public class AuthorizationOptions
{
    /// <summary>
    /// Permission resolution model.
    /// </summary>
    public PermissionModel Model { get; set; }

    /// <summary>
    /// Name of the claim containing roles (default: "roles").
    /// </summary>
    public string RolesClaimName { get; set; } = "roles";

    /// <summary>
    /// Name of the claim containing groups (default: "groups").
    /// </summary>
    public string GroupsClaimName { get; set; } = "groups";

    /// <summary>
    /// Name of the claim containing permissions (default: "permissions").
    /// </summary>
    public string PermissionsClaimName { get; set; } = "permissions";
}

/// <summary>
/// Configuration for shared user profile settings.
/// </summary>
public class SharedProfileOptions
{
    /// <summary>
    /// Whether sharing is enabled.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// API endpoint for the shared profile server.
    /// </summary>
    public string? ApiEndpoint { get; set; }

    /// <summary>
    /// Fields to synchronize across applications.
    /// </summary>
    public List<string> SyncFields { get; set; } = new() { "Preferences" };

    /// <summary>
    /// Whether to sync on login automatically.
    /// </summary>
    public bool SyncOnLogin { get; set; } = true;

    /// <summary>
    /// Whether to sync immediately when preferences change.
    /// </summary>
    public bool ImmediateSync { get; set; }

    /// <summary>
    /// Conflict resolution strategy.
    /// </summary>
    public ConflictResolution ConflictResolution { get; set; } = ConflictResolution.LastWriteWins;

    /// <summary>
    /// Whether to enable admin endpoints for managing user profiles.
    /// </summary>
    public bool EnableAdmin { get; set; }
}

/// <summary>
/// Result of a sync operation.
/// </summary>
public class SyncResult
{
    /// <summary>
    /// Whether the sync was successful.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Number of local changes synced to the server.
    /// </summary>
    public int ItemsSyncedToServer { get; init; }

    /// <summary>
    /// Number of server changes applied locally.
    /// </summary>
    public int ItemsSyncedFromServer { get; init; }

    /// <summary>
    /// Error message if sync failed.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Timestamp of when sync completed.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// In-memory identity storage for testing or server scenarios where per-request scoping is desired.
/// Not suitable for production multi-tenant without session scoping.
/// </summary>
public class InMemoryIdentityStorage : IIdentityStorage
{
    /// <summary>
    /// Keys compare case-sensitively. Calls must not overlap across threads, since a plain
    /// Dictionary has no locking.
    /// </summary>
    private readonly Dictionary<string, object> _storage = new();

    /// <inheritdoc/>
    public ValueTask<T?> GetAsync<T>(string key)
    {
        // A value of another type reads the same as a missing key: after SetAsync("k", 5),
        // GetAsync<string>("k") and GetAsync<long>("k") both give default.
        if (_storage.TryGetValue(key, out var value) && value is T typedValue)
        {
            return ValueTask.FromResult<T?>(typedValue);
        }
        return ValueTask.FromResult<T?>(default);
    }

    /// <inheritdoc/>
    public ValueTask SetAsync<T>(string key, T value)
    {
        // Setting a key replaces its value. A stored null fails the type test above, so it reads
        // back as default.
        _storage[key] = value!;
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc/>
    public ValueTask RemoveAsync(string key)
    {
        // Removing a missing key does nothing.
        _storage.Remove(key);
        return ValueTask.CompletedTask;
    }
}
