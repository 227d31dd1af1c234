namespace BrinoRex.Identity.Admin.StandardApi;

/// <summary>
/// A user as the Standard Admin API returns it.
/// </summary>
public class AdminUser
{
    /// <summary>
    /// Gets or sets the user ID.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Gets or sets the username.
    /// </summary>
    public string Username { get; set; } = "";

    /// <summary>
    /// Gets or sets the email address.
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Gets or sets the first name.
    /// </summary>
    public string? FirstName { get; set; }

    /// <summary>
    /// Gets or sets the last name.
    /// </summary>
    public string? LastName { get; set; }

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Gets or sets the avatar URL.
    /// </summary>
    public string? AvatarUrl { get; set; }

    /// <summary>
    /// Gets or sets whether the user is enabled.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Gets or sets whether the email address is verified.
    /// </summary>
    public bool EmailVerified { get; set; }

    /// <summary>
    /// Gets or sets when the user was created.
    /// </summary>
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Gets or sets when the user was last updated.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Gets or sets the names of the user's roles.
    /// </summary>
    public List<string> Roles { get; set; } = [];

    /// <summary>
    /// Gets or sets the user attributes.
    /// </summary>
    public Dictionary<string, string>? Attributes { get; set; }
}

/// <summary>
/// A role as the Standard Admin API returns it.
/// </summary>
public class AdminRole
{
    /// <summary>
    /// Gets or sets the role ID.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Gets or sets the role name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Gets or sets the description.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the permissions the role grants.
    /// </summary>
    public List<string>? Permissions { get; set; }

    /// <summary>
    /// Gets or sets whether this is a system role.
    /// </summary>
    public bool IsSystem { get; set; }

    /// <summary>
    /// Gets or sets when the role was created.
    /// </summary>
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Gets or sets when the role was last updated.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// One page of items.
/// </summary>
public class PagedResult<T>
{
    /// <summary>
    /// Gets or sets the items on this page.
    /// </summary>
    public List<T> Items { get; set; } = [];

    /// <summary>
    /// Gets or sets the number of items matching the query.
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Gets or sets the page index (0-based).
    /// </summary>
    public int PageIndex { get; set; }

    /// <summary>
    /// Gets or sets the page size.
    /// </summary>
    public int PageSize { get; set; }
}

/// <summary>
/// Error body of a failed request.
/// </summary>
public class ErrorResponse
{
    /// <summary>
    /// Gets or sets the error code (see <see cref="AdminApiErrorCodes"/>).
    /// </summary>
    public string Code { get; set; } = "";

    /// <summary>
    /// Gets or sets the error message.
    /// </summary>
    public string Message { get; set; } = "";

    /// <summary>
    /// Gets or sets further details.
    /// </summary>
    public Dictionary<string, object?>? Details { get; set; }
}

/// <summary>
/// Request to create a user.
/// </summary>
public class CreateUserRequest
{
    /// <summary>
    /// Gets or sets the username.
    /// </summary>
    public string Username { get; set; } = "";

    /// <summary>
    /// Gets or sets the email address.
    /// </summary>
    public string Email { get; set; } = "";

    /// <summary>
    /// Gets or sets the first name.
    /// </summary>
    public string? FirstName { get; set; }

    /// <summary>
    /// Gets or sets the last name.
    /// </summary>
    public string? LastName { get; set; }

    /// <summary>
    /// Gets or sets whether the user is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the names of the roles to assign.
    /// </summary>
    public List<string>? Roles { get; set; }

    /// <summary>
    /// Gets or sets the user attributes.
    /// </summary>
    public Dictionary<string, string>? Attributes { get; set; }
}

/// <summary>
/// Request to update a user.
/// </summary>
public class UpdateUserRequest
{
    /// <summary>
    /// Gets or sets the email address.
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Gets or sets the first name.
    /// </summary>
    public string? FirstName { get; set; }

    /// <summary>
    /// Gets or sets the last name.
    /// </summary>
    public string? LastName { get; set; }

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Gets or sets the avatar URL.
    /// </summary>
    public string? AvatarUrl { get; set; }

    /// <summary>
    /// Gets or sets whether the user is enabled.
    /// </summary>
    public bool? Enabled { get; set; }

    /// <summary>
    /// Gets or sets the user attributes.
    /// </summary>
    public Dictionary<string, string>? Attributes { get; set; }
}

/// <summary>
/// List of roles.
/// </summary>
public class RolesResponse
{
    /// <summary>
    /// Gets or sets the roles.
    /// </summary>
    public List<AdminRole> Items { get; set; } = [];
}

/// <summary>
/// Request to create a role.
/// </summary>
public class CreateRoleRequest
{
    /// <summary>
    /// Gets or sets the role name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Gets or sets the description.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the permissions the role grants.
    /// </summary>
    public List<string>? Permissions { get; set; }
}

/// <summary>
/// Request to update a role.
/// </summary>
public class UpdateRoleRequest
{
    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Gets or sets the description.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the permissions the role grants.
    /// </summary>
    public List<string>? Permissions { get; set; }
}

/// <summary>
/// Roles of one user.
/// </summary>
public class UserRolesResponse
{
    /// <summary>
    /// Gets or sets the user's roles.
    /// </summary>
    public List<AdminRole> Roles { get; set; } = [];
}

/// <summary>
/// Request to set a user's password.
/// </summary>
public class SetPasswordRequest
{
    /// <summary>
    /// Gets or sets the new password.
    /// </summary>
    public string Password { get; set; } = "";

    /// <summary>
    /// Gets or sets whether the user must change it at next sign-in.
    /// </summary>
    public bool Temporary { get; set; }
}

/// <summary>
/// What an admin API server supports.
/// </summary>
public class ServerInfoResponse
{
    /// <summary>
    /// Gets or sets the features the server supports.
    /// </summary>
    public ServerFeatures Features { get; set; } = new();

    /// <summary>
    /// Gets or sets the limits the server imposes.
    /// </summary>
    public ServerLimits Limits { get; set; } = new();
}
