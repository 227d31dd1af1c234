/*
 * Presents an OfflineAuthState snapshot as the current user while offline, reading every property
 * straight from the shared state object, so changes to that object show through. Role, group,
 * permission and client-role checks ignore case. Changed has empty accessors, so subscribers are
 * never notified.
 */
using System.Security.Claims;
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Offline;

/// <summary>
/// 离线模式下使用的缓存用户
/// </summary>
public class CachedUser : ICurrentUser
{
    private readonly OfflineAuthState _state;

    public CachedUser(OfflineAuthState state)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
    }

    /// <summary>
    /// Authenticated means only that the cached UserId is non-empty.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrEmpty(_state.UserId);
    public string? UserId => _state.UserId;
    public string? DisplayName => _state.DisplayName;
    public string? Email => _state.Email;
    public string? AvatarUrl => _state.AvatarUrl;
    public IReadOnlyList<string> Roles => _state.Roles;
    public IReadOnlyList<string> Groups => _state.Groups;
    public IReadOnlyDictionary<string, string> Claims => _state.Claims;

    public bool IsInRole(string role) => _state.Roles.Contains(role, StringComparer.OrdinalIgnoreCase);
    
    public bool IsInGroup(string group)
    {
        if (string.IsNullOrEmpty(group)) return false;
        // Both sides get a leading slash, and a match is either exact or a parent path. Asking for
        // "org" matches a held "/org/team" because that starts with "/org/", but it does not match
        // "/organization".
        var normalized = group.StartsWith("/") ? group : "/" + group;
        foreach (var g in _state.Groups)
        {
            var normalizedG = g.StartsWith("/") ? g : "/" + g;
            if (string.Equals(normalizedG, normalized, StringComparison.OrdinalIgnoreCase))
                return true;
            if (normalizedG.StartsWith(normalized + "/", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
    
    /// <summary>
    /// Tries an exact match, then a wildcard on the first colon segment, then a global "*". For
    /// example, "doc:read" passes if Permissions holds "doc:read", "doc:*" or "*"; for "a:b:c" only
    /// "a:*" is tried as the wildcard.
    /// </summary>
    public bool HasPermission(string permission)
    {
        // 新格式精确匹配
        if (_state.Permissions.Contains(permission, StringComparer.OrdinalIgnoreCase))
            return true;
        // 兼容旧格式（permission:*），向后兼容
        var parts = permission.Split(':');
        if (parts.Length > 1)
        {
            var wildcard = parts[0] + ":*";
            if (_state.Permissions.Contains(wildcard, StringComparer.OrdinalIgnoreCase))
                return true;
        }
        return _state.Permissions.Contains("*", StringComparer.OrdinalIgnoreCase);
    }
    public event Action? Changed { add { } remove { } }

    // 扩展属性
    public bool IsCachedOfflineUser => true;
    public DateTimeOffset CachedAt => _state.CachedAt;
    public DateTimeOffset? LastVerifiedAt => _state.LastVerifiedAt;

    public IReadOnlyList<string> GetClientRoles(string clientId)
    {
        if (string.IsNullOrEmpty(clientId)) return Array.Empty<string>();
        // An empty or unknown client id gives an empty list rather than null.
        return _state.ClientRoles.TryGetValue(clientId, out var roles) ? roles : Array.Empty<string>();
    }

    public bool HasClientRole(string clientId, string role)
    {
        // An empty client id or role is rejected before any lookup.
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(role)) return false;
        return _state.ClientRoles.TryGetValue(clientId, out var roles) && 
               roles.Contains(role, StringComparer.OrdinalIgnoreCase);
    }
}
