using System.Text.Json.Serialization;

namespace BrinoRex.Identity.ServerProfile;

/// <summary>
/// Saved server profile containing connection information for Auth, Profile, and Data servers.
/// </summary>
public class ServerProfile
{
    /// <summary>
    /// Unique identifier for this profile.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Display name for this server profile.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Auth server configuration.
    /// </summary>
    public AuthServerConfig AuthServer { get; set; } = new();

    /// <summary>
    /// Profile server endpoint (null until discovered or manually set).
    /// </summary>
    public EndpointConfig? ProfileServer { get; set; }

    /// <summary>
    /// Data server endpoint (null until discovered or manually set).
    /// </summary>
    public EndpointConfig? DataServer { get; set; }

    /// <summary>
    /// Preset identifier if this profile was created from a preset.
    /// </summary>
    public string? PresetId { get; set; }

    /// <summary>
    /// Timestamp when this profile was created.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Whether this profile is currently active/selected.
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Last connection status check timestamp.
    /// </summary>
    public DateTime? LastConnectedAt { get; set; }
}

/// <summary>
/// Authentication server configuration.
/// </summary>
public class AuthServerConfig
{
    /// <summary>
    /// Auth server URL (e.g., http://localhost:5320).
    /// </summary>
    public string Url { get; set; } = "";

    /// <summary>
    /// Keycloak realm name.
    /// </summary>
    public string? Realm { get; set; }

    /// <summary>
    /// Client ID for OIDC authentication.
    /// </summary>
    public string ClientId { get; set; } = "";

    /// <summary>
    /// Connection status for this auth server.
    /// </summary>
    public ConnectionStatus Status { get; set; } = ConnectionStatus.Unknown;
}

/// <summary>
/// Configuration for Profile or Data server endpoint.
/// </summary>
public class EndpointConfig
{
    /// <summary>
    /// Endpoint URL (e.g., http://localhost:8540).
    /// </summary>
    public string? Url { get; set; }

    /// <summary>
    /// Whether this endpoint URL was auto-discovered from the Auth server.
    /// </summary>
    public bool IsAutoDiscovered { get; set; } = true;

    /// <summary>
    /// Connection status for this endpoint.
    /// </summary>
    public ConnectionStatus Status { get; set; } = ConnectionStatus.Unknown;
}

/// <summary>
/// Result of testing connections to all servers in a profile.
/// </summary>
public class ProfileConnectionResult
{
    /// <summary>
    /// A fresh result reports every server as Unknown, so AllConnected stays false until a test
    /// marks all three servers as Connected.
    /// </summary>
    public ConnectionStatus AuthStatus { get; set; } = ConnectionStatus.Unknown;
    /// <summary>
    /// Paired with AuthStatus; holds the reason when the auth check did not connect.
    /// </summary>
    public string? AuthError { get; set; }

    /// <summary>
    /// Checked independently of the auth server, so ProfileStatus can differ from AuthStatus.
    /// </summary>
    public ConnectionStatus ProfileStatus { get; set; } = ConnectionStatus.Unknown;
    public string? ProfileError { get; set; }

    /// <summary>
    /// Any status other than Connected here makes AllConnected false, even when Auth and Profile
    /// both connected.
    /// </summary>
    public ConnectionStatus DataStatus { get; set; } = ConnectionStatus.Unknown;
    public string? DataError { get; set; }

    /// <summary>
    /// True if all servers are connected successfully.
    /// </summary>
    public bool AllConnected => 
        AuthStatus == ConnectionStatus.Connected && 
        ProfileStatus == ConnectionStatus.Connected && 
        DataStatus == ConnectionStatus.Connected;
}

/// <summary>
/// Result of auto-discovery from an Auth server.
/// </summary>
public class AutoDiscoveryResult
{
    /// <summary>
    /// Both URLs are nullable, so a result can carry one discovered server URL without the other.
    /// </summary>
    public bool Success { get; set; }
    public string? ProfileServerUrl { get; set; }
    public string? DataServerUrl { get; set; }
    /// <summary>
    /// Holds the reason when Success is false.
    /// </summary>
    public string? Error { get; set; }
}
