using System.Text.Json.Serialization;

namespace BrinoRex.Identity.Admin.StandardApi;

/// <summary>
/// Feature flags for what an admin API server supports.
/// </summary>
public class ServerFeatures
{
    /// <summary>
    /// Gets or sets whether the server supports tenant management.
    /// </summary>
    [JsonPropertyName("tenants")]
    public bool Tenants { get; set; } = false;

    /// <summary>
    /// Gets or sets whether the server supports user management.
    /// </summary>
    [JsonPropertyName("users")]
    public bool Users { get; set; } = true;

    /// <summary>
    /// Gets or sets whether the server supports role management.
    /// </summary>
    [JsonPropertyName("roles")]
    public bool Roles { get; set; } = true;

    /// <summary>
    /// Gets or sets whether the server supports password reset.
    /// </summary>
    [JsonPropertyName("passwordReset")]
    public bool PasswordReset { get; set; } = true;

    /// <summary>
    /// Gets or sets whether the server supports user attributes.
    /// </summary>
    [JsonPropertyName("userAttributes")]
    public bool UserAttributes { get; set; } = true;
}

/// <summary>
/// Limits imposed by the admin API server.
/// </summary>
public class ServerLimits
{
    /// <summary>
    /// Gets or sets the maximum users per page.
    /// </summary>
    [JsonPropertyName("maxUsersPerPage")]
    public int MaxUsersPerPage { get; set; } = 100;

    /// <summary>
    /// Gets or sets the maximum roles per user.
    /// </summary>
    [JsonPropertyName("maxRolesPerUser")]
    public int MaxRolesPerUser { get; set; } = 50;
}
