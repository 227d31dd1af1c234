namespace BrinoRex.Identity.Admin.Providers;

/// <summary>
/// A user as the admin console shows it, whatever the server type.
/// </summary>
public class AdminUser
{
    /// <summary>
    /// User ID.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Login name.
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Email address.
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// First name.
    /// </summary>
    public string? FirstName { get; set; }

    /// <summary>
    /// Last name.
    /// </summary>
    public string? LastName { get; set; }

    /// <summary>
    /// Display name.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Avatar URL.
    /// </summary>
    public string? AvatarUrl { get; set; }

    /// <summary>
    /// Whether the account is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Whether the email address is verified.
    /// </summary>
    public bool EmailVerified { get; set; }

    /// <summary>
    /// When the user was created.
    /// </summary>
    public DateTimeOffset? CreatedAt { get; set; }

    /// <summary>
    /// When the user was last updated.
    /// </summary>
    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>
    /// Names of the roles assigned to the user.
    /// </summary>
    public List<string> Roles { get; set; } = [];

    /// <summary>
    /// User attributes (each may hold several values).
    /// </summary>
    public Dictionary<string, List<string>> Attributes { get; set; } = [];

    /// <summary>
    /// Extra data the server keeps for the user.
    /// </summary>
    public Dictionary<string, object?> Metadata { get; set; } = [];

    /// <summary>
    /// Gets the first value of an attribute, or null.
    /// </summary>
    public string? GetAttribute(string key) =>
        Attributes.TryGetValue(key, out var values) ? values.FirstOrDefault() : null;

    /// <summary>
    /// Sets an attribute to a single value.
    /// </summary>
    public void SetAttribute(string key, string value) => Attributes[key] = [value];
}

/// <summary>
/// A role as the admin console shows it.
/// </summary>
public class AdminRole
{
    /// <summary>
    /// Role ID.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Role name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Display name.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Description.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Permissions the role grants.
    /// </summary>
    public List<string> Permissions { get; set; } = [];

    /// <summary>
    /// Whether this is a built-in role.
    /// </summary>
    public bool IsSystem { get; set; }

    /// <summary>
    /// When the role was created.
    /// </summary>
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// When the role was last updated.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// One page of results.
/// </summary>
public class PagedResult<T>
{
    /// <summary>
    /// Items on this page.
    /// </summary>
    public List<T> Items { get; set; } = [];

    /// <summary>
    /// Number of items matching the query.
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Page index (0-based).
    /// </summary>
    public int Page { get; set; }

    /// <summary>
    /// Page size.
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    /// An empty page.
    /// </summary>
    public static PagedResult<T> Empty(int page, int pageSize) => new() { Page = page, PageSize = pageSize };
}

/// <summary>
/// Search, filter, sort and paging for a user list.
/// </summary>
public class UserQuery
{
    /// <summary>
    /// Page index (0-based).
    /// </summary>
    public int Page { get; set; }

    /// <summary>
    /// Page size.
    /// </summary>
    public int PageSize { get; set; } = 20;

    /// <summary>
    /// Search text.
    /// </summary>
    public string? Search { get; set; }

    /// <summary>
    /// Only enabled (true) or disabled (false) users.
    /// </summary>
    public bool? Enabled { get; set; }

    /// <summary>
    /// Field to sort by.
    /// </summary>
    public string? SortBy { get; set; }

    /// <summary>
    /// Whether to sort descending.
    /// </summary>
    public bool SortDescending { get; set; }
}
