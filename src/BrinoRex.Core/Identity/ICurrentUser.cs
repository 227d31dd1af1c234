namespace BrinoRex.Core.Identity;

/// <summary>
/// The signed-in user as the application sees it.
/// </summary>
public interface ICurrentUser
{
    bool IsAuthenticated { get; }
    string? UserId { get; }
    string? DisplayName { get; }
    string? Email { get; }
    string? AvatarUrl { get; }
    IReadOnlyList<string> Roles { get; }
    IReadOnlyList<string> Groups { get; }
    IReadOnlyDictionary<string, string> Claims { get; }

    /// <summary>
    /// Raised when the user or its claims change.
    /// </summary>
    event Action? Changed;

    bool IsInRole(string role);
    bool IsInGroup(string group);
    bool HasPermission(string permission);
    IReadOnlyList<string> GetClientRoles(string clientId);
    bool HasClientRole(string clientId, string role);
}
