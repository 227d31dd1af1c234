/*
 * Holds one client's part of a user session as read from JSON. Each property binds to a fixed
 * camel-case JSON key through JsonPropertyName.
 */
namespace BrinoRex.Identity.Admin.Keycloak.Models;

using System.Text.Json.Serialization;

public class ClientSessionRepresentation
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    [JsonPropertyName("client")]
    public string? Client { get; set; }
    [JsonPropertyName("redirectUri")]
    public string? RedirectUri { get; set; }
    [JsonPropertyName("timestamp")]
    public int Timestamp { get; set; }
    [JsonPropertyName("action")]
    public string? Action { get; set; }
    /// <summary>
    /// Stays null when the JSON has no notes object.
    /// </summary>
    [JsonPropertyName("notes")]
    public Dictionary<string, string>? Notes { get; set; }
}
