/*
 * Holds the signed-in user's identity and answers role, group, permission and per-client role
 * checks from in-memory copies of that user's data. SetUser replaces all of this state at once and
 * optionally raises Changed, so every read reflects whichever user was set last. A null user
 * leaves every collection empty and IsAuthenticated false. The role, permission and client-role
 * checks compare case-insensitively.
 */
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Builtin;

/// <summary>
/// 内置认证当前用户
/// </summary>
public class BuiltinCurrentUser : ICurrentUser
{
    private readonly List<string> _roles = new();
    private readonly List<string> _groups = new();
    private readonly List<string> _permissions = new();
    private readonly Dictionary<string, string> _claims = new();
    /// <summary>
    /// Roles per client id, each list copied from the user in SetUser; lookups of the key itself
    /// use the dictionary's default comparer, so client ids are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, List<string>> _clientRoles = new();
    private BuiltinUser? _user;


    /// <inheritdoc />
    public bool IsAuthenticated => _user != null;

    /// <inheritdoc />
    public string? UserId => _user?.UserId;

    /// <inheritdoc />
    public string? DisplayName => _user?.DisplayName;

    /// <inheritdoc />
    public string? Email => _user?.Email;

    /// <inheritdoc />
    public string? AvatarUrl => _user?.AvatarUrl;

    /// <inheritdoc />
    public IReadOnlyList<string> Roles => _roles;

    /// <inheritdoc />
    public IReadOnlyList<string> Groups => _groups;

    /// <inheritdoc />
    public IReadOnlyDictionary<string, string> Claims => _claims;

    /// <inheritdoc />
    public event Action? Changed;

    /// <inheritdoc />
    public bool IsInRole(string role) =>
        _roles.Contains(role, StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public bool IsInGroup(string group)
    {
        // An empty or null group never matches, even though a user could hold such a group.
        if (string.IsNullOrEmpty(group))
            return false;

        // Both sides get a leading slash so that "admins" and "/admins" compare equal.
        var normalized = group.StartsWith("/") ? group : "/" + group;
        foreach (var g in _groups)
        {
            var normalizedUserGroup = g.StartsWith("/") ? g : "/" + g;
            if (string.Equals(normalizedUserGroup, normalized, StringComparison.OrdinalIgnoreCase))
                return true;
            // A parent group matches its descendants: asking for "admins" matches a user group
            // "/admins/east", but "/admin" does not match "/admins" because the next character
            // must be a slash.
            if (normalizedUserGroup.StartsWith(normalized + "/", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <inheritdoc />
    public bool HasPermission(string permission)
    {
        // 检查直接匹配
        if (_permissions.Contains(permission, StringComparer.OrdinalIgnoreCase))
            return true;

        // 检查通配符（如 "data:*" 匹配 "data:read"）
        var parts = permission.Split(':');
        // Only the first segment forms the wildcard: "data:read" checks "data:*", and "a:b:c"
        // checks "a:*" only; a permission with no colon skips straight to the global "*".
        if (parts.Length > 1)
        {
            var wildcard = parts[0] + ":*";
            if (_permissions.Contains(wildcard, StringComparer.OrdinalIgnoreCase))
                return true;
        }

        // 检查全局通配符
        return _permissions.Contains("*", StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetClientRoles(string clientId)
    {
        if (string.IsNullOrEmpty(clientId))
            return Array.Empty<string>();

        // An unknown client id yields an empty array rather than null.
        return _clientRoles.TryGetValue(clientId, out var roles)
            ? roles
            : Array.Empty<string>();
    }

    /// <inheritdoc />
    public bool HasClientRole(string clientId, string role)
    {
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(role))
            return false;

        return _clientRoles.TryGetValue(clientId, out var roles) &&
               roles.Contains(role, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 设置当前用户
    /// </summary>
    public void SetUser(BuiltinUser? user) => SetUser(user, fireChanged: true);

    /// <summary>
    /// 设置当前用户
    /// </summary>
    /// <param name="user">用户</param>
    /// <param name="fireChanged">是否触发 Changed 事件</param>
    public void SetUser(BuiltinUser? user, bool fireChanged)
    {
        // Everything is cleared before filling, so switching users leaves no roles or claims from
        // the previous one.
        _user = user;
        _roles.Clear();
        _groups.Clear();
        _permissions.Clear();
        _claims.Clear();
        _clientRoles.Clear();

        if (user != null)
        {
            _roles.AddRange(user.Roles);
            _groups.AddRange(user.Groups);
            _permissions.AddRange(user.Permissions);

            foreach (var (clientId, roles) in user.ClientRoles)
            {
                _clientRoles[clientId] = roles.ToList();
            }

            // 添加基本声明
            _claims["sub"] = user.UserId;
            _claims["name"] = user.DisplayName;
            _claims["email"] = user.Email;
            if (user.AvatarUrl != null)
            {
                _claims["picture"] = user.AvatarUrl;
            }

            // 添加额外声明
            foreach (var (key, value) in user.AdditionalClaims)
            {
                // Additional claims are written after the basic ones, so a key such as "sub" or
                // "email" here replaces the basic value.
                _claims[key] = value;
            }

            // 添加角色声明
            foreach (var role in user.Roles)
            {
                // Each role gets its own key; role "admin" becomes claim "roles_admin" with value
                // "admin".
                _claims[$"roles_{role}"] = role;
            }

            // 添加组声明
            foreach (var group in user.Groups)
            {
                _claims[$"groups_{group}"] = group;
            }
        }

        // Passing false lets a caller update state without notifying subscribers.
        if (fireChanged)
            Changed?.Invoke();
    }

    /// <summary>
    /// 清除用户
    /// </summary>
    public void Clear() => SetUser(null);

    /// <summary>
    /// 触发 Changed 事件
    /// </summary>
    public void NotifyChanged() => Changed?.Invoke();
}
