/*
 * Describes one admin server: its type, base address, credentials, proxy, free-form metadata and
 * when it was added and last connected.
 */
namespace BrinoRex.Identity.Admin.Models;

public class AdminServer
{
    #region Public Properties

    /// <summary>
    /// Each new instance gets a fresh 32-character hex id with no dashes (Guid format "N"), unless
    /// a value is assigned afterwards.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public ServerType Type { get; set; }
    public string BaseUrl { get; set; } = "";
    public AuthConfig Auth { get; set; } = new();
    public bool IsDefault { get; set; }
    /// <summary>
    /// Stamped in UTC when the object is constructed.
    /// </summary>
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastConnectedAt { get; set; }

    // Keycloak-specific
    public string? DefaultRealm { get; set; }

    public string? ProxyUrl { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();

    #endregion
}
