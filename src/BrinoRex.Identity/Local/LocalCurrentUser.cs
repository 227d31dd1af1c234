/*
 * Exposes a locally stored user as the current user. SetUser stores the user, derives the roles
 * once and raises Changed, and Clear resets both and raises Changed too. Being authenticated means
 * only that a user is set. Groups, claims, permissions and client roles always come back empty or
 * false.
 */
using BrinoRex.Core.Identity;
namespace BrinoRex.Identity.Local;
public class LocalCurrentUser : ICurrentUser
{
    private LocalUser? _localUser;
    private List<string> _roles = new();
    public bool IsAuthenticated => _localUser != null;
    public string? UserId => _localUser?.UserId;
    public string? DisplayName => _localUser?.DisplayName;
    public string? Email => _localUser?.Email;
    public string? AvatarUrl => _localUser?.AvatarUrl;
    public IReadOnlyList<string> Roles => _roles;
    public IReadOnlyList<string> Groups => Array.Empty<string>();
    public IReadOnlyDictionary<string, string> Claims => new Dictionary<string, string>();
    public event Action? Changed;
    public void SetUser(LocalUser user) { _localUser = user; _roles = ExtractRoles(user); Changed?.Invoke(); }
    public void Clear() { _localUser = null; _roles = new(); Changed?.Invoke(); }
    /// <summary>
    /// Case-insensitive, so "Admin" matches a stored "admin".
    /// </summary>
    public bool IsInRole(string role) => _roles.Contains(role, StringComparer.OrdinalIgnoreCase);
    public bool IsInGroup(string group) => false;
    public bool HasPermission(string permission) => false;
    public IReadOnlyList<string> GetClientRoles(string clientId) => Array.Empty<string>();
    public bool HasClientRole(string clientId, string role) => false;
    private static List<string> ExtractRoles(LocalUser? user)
    {
        // Roles come only from a "roles" metadata entry that is a sequence of strings; a missing
        // entry, a null user or any other value type gives an empty list. ToList copies the roles,
        // so later changes to the metadata do not reach _roles.
        if (user?.Metadata.TryGetValue("roles", out var roles) == true && roles is IEnumerable<string> list) return list.ToList();
        return new();
    }
}
