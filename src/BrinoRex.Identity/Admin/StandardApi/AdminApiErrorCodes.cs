namespace BrinoRex.Identity.Admin.StandardApi;

/// <summary>
/// Standard error codes for the Admin API.
/// </summary>
public static class AdminApiErrorCodes
{
    /// <summary>
    /// Invalid request parameters.
    /// </summary>
    public const string InvalidRequest = "INVALID_REQUEST";

    /// <summary>
    /// Unauthorized - authentication required.
    /// </summary>
    public const string Unauthorized = "UNAUTHORIZED";

    /// <summary>
    /// Forbidden - insufficient permissions.
    /// </summary>
    public const string Forbidden = "FORBIDDEN";

    /// <summary>
    /// User not found.
    /// </summary>
    public const string UserNotFound = "USER_NOT_FOUND";

    /// <summary>
    /// Role not found.
    /// </summary>
    public const string RoleNotFound = "ROLE_NOT_FOUND";

    /// <summary>
    /// Tenant not found.
    /// </summary>
    public const string TenantNotFound = "TENANT_NOT_FOUND";

    /// <summary>
    /// Username already exists.
    /// </summary>
    public const string UsernameExists = "USERNAME_EXISTS";

    /// <summary>
    /// Email already exists.
    /// </summary>
    public const string EmailExists = "EMAIL_EXISTS";

    /// <summary>
    /// Role already exists.
    /// </summary>
    public const string RoleExists = "ROLE_EXISTS";

    /// <summary>
    /// Role is in use and cannot be deleted.
    /// </summary>
    public const string RoleInUse = "ROLE_IN_USE";

    /// <summary>
    /// Cannot modify or delete a system role.
    /// </summary>
    public const string SystemRole = "SYSTEM_ROLE";

    /// <summary>
    /// Cannot remove last admin.
    /// </summary>
    public const string LastAdmin = "LAST_ADMIN";

    /// <summary>
    /// Password does not meet strength requirements.
    /// </summary>
    public const string PasswordWeak = "PASSWORD_WEAK";

    /// <summary>
    /// Internal server error.
    /// </summary>
    public const string InternalError = "INTERNAL_ERROR";
}
