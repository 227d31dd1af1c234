using System.Text.Json.Serialization;

namespace BrinoRex.Identity.ServerProfile;

/// <summary>
/// Pre-configured server preset for quick profile setup.
/// </summary>
public class ServerPreset
{
    /// <summary>
    /// Unique identifier for this preset (e.g., "local-dev", "codespace").
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>
    /// Display name for this preset.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Description of what this preset represents.
    /// </summary>
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Auth server URL template.
    /// </summary>
    [JsonPropertyName("authUrl")]
    public string AuthUrl { get; set; } = "";

    /// <summary>
    /// Default Keycloak realm.
    /// </summary>
    [JsonPropertyName("realm")]
    public string? Realm { get; set; }

    /// <summary>
    /// Default client ID.
    /// </summary>
    [JsonPropertyName("clientId")]
    public string ClientId { get; set; } = "";

    /// <summary>
    /// Optional Profile server URL (if not auto-discoverable).
    /// </summary>
    [JsonPropertyName("profileUrl")]
    public string? ProfileUrl { get; set; }

    /// <summary>
    /// Optional Data server URL (if not auto-discoverable).
    /// </summary>
    [JsonPropertyName("dataUrl")]
    public string? DataUrl { get; set; }
}

/// <summary>
/// Configuration file containing multiple server presets.
/// </summary>
public class ServerPresetsConfig
{
    /// <summary>
    /// List of available server presets.
    /// </summary>
    [JsonPropertyName("presets")]
    public List<ServerPreset> Presets { get; set; } = new();
}
