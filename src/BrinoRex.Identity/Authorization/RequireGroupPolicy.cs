/*
 * Checks the current user's group membership against a fixed list, needing every group when
 * requireAll is set and any one group otherwise. It reads only the user, so the resource and
 * context arguments are ignored. Every denial sets a reason naming the group that failed, or
 * listing all of them.
 */
using BrinoRex.Core.Identity;
using System.Collections.Generic;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Policy that requires membership in specific groups
/// </summary>
public class RequireGroupPolicy : AbacPolicyBase
{
    private readonly string[] _groups;
    private readonly bool _requireAll;

    public RequireGroupPolicy(string[] groups, bool requireAll = false)
    {
        _groups = groups;
        _requireAll = requireAll;
    }

    public override string Name => "RequireGroup";
    public override string Description => _requireAll
        ? $"Requires all groups: {string.Join(", ", _groups)}"
        : $"Requires any group: {string.Join(", ", _groups)}";

    public override bool Evaluate<TResource>(ICurrentUser user, TResource? resource, IDictionary<string, object?>? context)
        where TResource : default
    {
        // All mode stops at the first missing group and names it. With an empty list, access is
        // granted.
        if (_requireAll)
        {
            foreach (var group in _groups)
            {
                if (!user.IsInGroup(group))
                {
                    SetDenialReason($"User is not in required group: {group}");
                    return false;
                }
            }
            return true;
        }

        // Any mode grants on the first match. With an empty list the loop never runs, so access is
        // always denied.
        foreach (var group in _groups)
        {
            if (user.IsInGroup(group))
            {
                return true;
            }
        }

        SetDenialReason($"User must be in one of groups: {string.Join(", ", _groups)}");
        return false;
    }
}
