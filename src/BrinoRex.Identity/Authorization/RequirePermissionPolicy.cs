/*
 * Checks the current user's permissions against a fixed list, needing all of them when requireAll
 * is set and any one otherwise. A user holding the "*" permission passes before either mode is
 * checked, even when the list is empty. The resource and context arguments are not read. Each
 * denial sets a reason naming the missing permission, or listing all of them.
 */
using BrinoRex.Core.Identity;
using System.Collections.Generic;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Policy that requires specific permissions
/// </summary>
public class RequirePermissionPolicy : AbacPolicyBase
{
    private readonly string[] _permissions;
    private readonly bool _requireAll;

    public RequirePermissionPolicy(string[] permissions, bool requireAll = false)
    {
        _permissions = permissions;
        _requireAll = requireAll;
    }

    public override string Name => "RequirePermission";
    public override string Description => _requireAll
        ? $"Requires all permissions: {string.Join(", ", _permissions)}"
        : $"Requires any permission: {string.Join(", ", _permissions)}";

    public override bool Evaluate<TResource>(ICurrentUser user, TResource? resource, IDictionary<string, object?>? context)
        where TResource : default
    {
        // Super admin bypass
        if (user.HasPermission("*"))
        {
            return true;
        }

        // All mode reports only the first missing permission, in array order. An empty list grants
        // access.
        if (_requireAll)
        {
            foreach (var permission in _permissions)
            {
                if (!user.HasPermission(permission))
                {
                    SetDenialReason($"User lacks required permission: {permission}");
                    return false;
                }
            }
            return true;
        }

        // Any mode returns on the first permission held. With an empty list, only a "*" holder
        // passes, and every other user is denied.
        foreach (var permission in _permissions)
        {
            if (user.HasPermission(permission))
            {
                return true;
            }
        }

        SetDenialReason($"User must have one of permissions: {string.Join(", ", _permissions)}");
        return false;
    }
}
