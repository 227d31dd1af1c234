using System.Text.Json.Serialization;

namespace BrinoRex.Identity.Admin.StandardApi;

/// <summary>
/// Parameters for querying users.
/// </summary>
public class UserQueryParameters
{
    /// <summary>
    /// Gets or sets the page index (0-based).
    /// </summary>
    public int PageIndex { get; set; } = 0;

    /// <summary>
    /// Gets or sets the page size.
    /// </summary>
    public int PageSize { get; set; } = 20;

    /// <summary>
    /// Gets or sets the search query.
    /// </summary>
    public string? Search { get; set; }

    /// <summary>
    /// Gets or sets the enabled filter.
    /// </summary>
    public bool? Enabled { get; set; }

    /// <summary>
    /// Gets or sets the role filter.
    /// </summary>
    public string? Role { get; set; }

    /// <summary>
    /// Gets or sets the tenant ID filter.
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>
    /// Gets or sets the sort field.
    /// </summary>
    public string? SortBy { get; set; }

    /// <summary>
    /// Gets or sets whether to sort descending.
    /// </summary>
    public bool SortDesc { get; set; }
}

/// <summary>
/// Request to set user roles.
/// </summary>
public class SetUserRolesRequest
{
    /// <summary>
    /// Gets or sets the role IDs to set.
    /// </summary>
    [JsonPropertyName("roleIds")]
    public List<string>? RoleIds { get; set; }

    /// <summary>
    /// Gets or sets the role names to set (alternative to role IDs).
    /// </summary>
    [JsonPropertyName("roleNames")]
    public List<string>? RoleNames { get; set; }
}

/// <summary>
/// Parameters for querying roles.
/// </summary>
public class RoleQueryParameters
{
    /// <summary>
    /// Gets or sets the search query.
    /// </summary>
    public string? Search { get; set; }

    /// <summary>
    /// Gets or sets whether to include system/built-in roles.
    /// </summary>
    public bool IncludeSystem { get; set; } = true;
}

/// <summary>
/// Parameters for querying tenants.
/// </summary>
public class TenantQueryParameters
{
    /// <summary>
    /// Gets or sets the page index (0-based).
    /// </summary>
    public int PageIndex { get; set; } = 0;

    /// <summary>
    /// Gets or sets the page size.
    /// </summary>
    public int PageSize { get; set; } = 20;

    /// <summary>
    /// Gets or sets the search query.
    /// </summary>
    public string? Search { get; set; }

    /// <summary>
    /// Gets or sets the enabled filter.
    /// </summary>
    public bool? Enabled { get; set; }
}
