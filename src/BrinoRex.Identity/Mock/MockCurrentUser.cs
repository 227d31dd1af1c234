using System;
using System.Collections.Generic;
using System.Linq;
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Mock;

/// <summary>
/// Mock implementation of ICurrentUser for testing.
/// </summary>
public class MockCurrentUser : ICurrentUser
{
    /// <summary>
    /// All collections below are rebuilt together in SetUser. IsAuthenticated is true only while
    /// _user is non-null, so the collections are empty whenever it is false.
    /// </summary>
    private MockUser? _user;
    private readonly List<string> _roles = new();
    private readonly List<string> _groups = new();
    private readonly List<string> _permissions = new();
    private readonly Dictionary<string, string> _claims = new();
    private readonly Dictionary<string, List<string>> _clientRoles = new();
    
    public bool IsAuthenticated => _user != null;
    public string? UserId => _user?.UserId;
    public string? DisplayName => _user?.DisplayName;
    public string? Email => _user?.Email;
    public string? AvatarUrl => _user?.AvatarUrl;
    public IReadOnlyList<string> Roles => _roles;
    public IReadOnlyList<string> Groups => _groups;
    public IReadOnlyDictionary<string, string> Claims => _claims;

    public event Action? Changed;

    /// <summary>
    /// Role names compare case-insensitively, so "Admin" and "admin" count as the same role.
    /// </summary>
    public bool IsInRole(string role) => _roles.Contains(role, StringComparer.OrdinalIgnoreCase);
    
    public bool IsInGroup(string group)
    {
        // A null or empty group matches nothing. Without this, an empty path would act as the
        // parent of every group.
        if (string.IsNullOrEmpty(group)) return false;
        
        // Normalize group path (ensure it starts with /)
        var normalizedGroup = group.StartsWith("/") ? group : "/" + group;
        
        foreach (var userGroup in _groups)
        {
            // User groups are normalized the same way, so "a/b" and "/a/b" compare equal. The
            // child check appends "/" before matching, so "/tenant-a" does not match "/tenant-ab".
            var normalizedUserGroup = userGroup.StartsWith("/") ? userGroup : "/" + userGroup;
            
            // Exact match
            if (string.Equals(normalizedUserGroup, normalizedGroup, StringComparison.OrdinalIgnoreCase))
                return true;
            
            // Check if user is in a child group (e.g., user in "/tenant-a/engineering" is also in "/tenant-a")
            if (normalizedUserGroup.StartsWith(normalizedGroup + "/", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// Checked in order: exact match, then a wildcard on the text before the first colon, then "*".
    /// For "doc:edit:own" only "doc:*" is tried, never "doc:edit:*".
    /// </summary>
    public bool HasPermission(string permission)
    {
        if (_permissions.Contains(permission, StringComparer.OrdinalIgnoreCase))
            return true;
        
        // Check wildcard (e.g., "user:*" grants "user:read", "user:write")
        var parts = permission.Split(':');
        if (parts.Length > 1)
        {
            var wildcard = parts[0] + ":*";
            if (_permissions.Contains(wildcard, StringComparer.OrdinalIgnoreCase))
                return true;
        }
        
        // Check global wildcard
        return _permissions.Contains("*", StringComparer.OrdinalIgnoreCase);
    }
    
    public IReadOnlyList<string> GetClientRoles(string clientId)
    {
        if (string.IsNullOrEmpty(clientId))
            return Array.Empty<string>();
        
        // Client ids use the dictionary's default comparer, so unlike role names they are
        // case-sensitive.
        return _clientRoles.TryGetValue(clientId, out var roles) ? roles : Array.Empty<string>();
    }
    
    public bool HasClientRole(string clientId, string role)
    {
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(role))
            return false;
        
        if (_clientRoles.TryGetValue(clientId, out var roles))
            return roles.Contains(role, StringComparer.OrdinalIgnoreCase);
        
        return false;
    }

    /// <summary>
    /// Sets the current user from a MockUser.
    /// </summary>
    public void SetUser(MockUser? user)
    {
        SetUser(user, true);
    }

    /// <summary>
    /// Sets the current user with control over whether to fire the Changed event.
    /// </summary>
    public void SetUser(MockUser? user, bool fireChanged)
    {
        // Everything is cleared before it is refilled, so no role, claim or client role from the
        // previous user survives a switch. A null user leaves an empty, unauthenticated state.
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
            
            // Add client roles
            foreach (var (clientId, roles) in user.ClientRoles)
            {
                // Each list is copied, so later edits to the MockUser's collections do not change
                // the client roles held here.
                _clientRoles[clientId] = roles.ToList();
            }
            
            // Add standard claims
            _claims["sub"] = user.UserId;
            _claims["name"] = user.DisplayName;
            _claims["email"] = user.Email;
            if (user.AvatarUrl != null)
                _claims["picture"] = user.AvatarUrl;
            
            // Add additional claims
            foreach (var (key, value) in user.AdditionalClaims)
            {
                // Additional claims are written after the standard ones and can overwrite "sub",
                // "name", "email" or "picture". Role and group claims come later still and win
                // over additional claims with the same key.
                _claims[key] = value;
            }
            
            // Add roles as claims
            foreach (var role in user.Roles)
            {
                // Each role gets its own key, so several roles fit a single-valued dictionary. For
                // example, role "admin" becomes claim "roles_admin" = "admin".
                _claims[$"roles_{role}"] = role;
            }
            
            // Add groups as claims
            foreach (var group in user.Groups)
            {
                _claims[$"groups_{group}"] = group;
            }
        }
        
        // Passing false updates state without notifying subscribers.
        if (fireChanged)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Clears the current user (logout).
    /// </summary>
    public void Clear()
    {
        SetUser(null);
    }
    
    /// <summary>
    /// Notifies that the current user has changed (for mock role/tenant switching).
    /// </summary>
    public void NotifyChanged()
    {
        // Raises Changed without rebuilding any state.
        Changed?.Invoke();
    }
}
