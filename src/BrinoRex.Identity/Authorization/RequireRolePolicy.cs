/*
 * Checks the current user's roles against a fixed list, needing every role when requireAll is set
 * and any one role otherwise. Unlike the permission policy, this policy has no wildcard that lets
 * a user skip the check. The resource and context arguments are ignored.
 */
using BrinoRex.Core.Identity;
using System.Collections.Generic;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Policy that requires specific roles
/// </summary>
public class RequireRolePolicy : AbacPolicyBase
{
    private readonly string[] _roles;
    private readonly bool _requireAll;

    public RequireRolePolicy(string[] roles, bool requireAll = false)
    {
        _roles = roles;
        _requireAll = requireAll;
    }

    public override string Name => "RequireRole";
    public override string Description => _requireAll 
        ? $"Requires all roles: {string.Join(", ", _roles)}"
        : $"Requires any role: {string.Join(", ", _roles)}";

    public override bool Evaluate<TResource>(ICurrentUser user, TResource? resource, IDictionary<string, object?>? context)
        where TResource : default
    {
        // All mode names the first role the user lacks. An empty list grants access.
        if (_requireAll)
        {
            foreach (var role in _roles)
            {
                if (!user.IsInRole(role))
                {
                    SetDenialReason($"User lacks required role: {role}");
                    return false;
                }
            }
            return true;
        }

        // Any mode grants on the first role held. An empty list always denies.
        foreach (var role in _roles)
        {
            if (user.IsInRole(role))
            {
                return true;
            }
        }

        SetDenialReason($"User must have one of roles: {string.Join(", ", _roles)}");
        return false;
    }
}
