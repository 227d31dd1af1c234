/*
 * Combines child policies under one name, in AND mode (requireAll) or OR mode. Children are
 * evaluated in array order, and evaluation stops at the first result that settles the outcome. In
 * AND mode the first failing child's own denial reason is passed up. In OR mode a single generic
 * reason lists every child name.
 */
using BrinoRex.Core.Identity;
using System.Collections.Generic;
using System.Linq;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Composite policy that combines multiple policies
/// </summary>
public class CompositePolicy : AbacPolicyBase
{
    private readonly IAbacPolicy[] _policies;
    private readonly bool _requireAll;
    private readonly string _name;

    public CompositePolicy(string name, IAbacPolicy[] policies, bool requireAll = true)
    {
        _name = name;
        _policies = policies;
        _requireAll = requireAll;
    }

    public override string Name => _name;
    public override string Description => $"Composite ({(_requireAll ? "AND" : "OR")}): {string.Join(", ", _policies.Select(p => p.Name))}";

    public override bool Evaluate<TResource>(ICurrentUser user, TResource? resource, IDictionary<string, object?>? context)
        where TResource : default
    {
        // AND mode: later children are not evaluated after the first denial. With an empty array
        // the loop never runs and access is granted.
        if (_requireAll)
        {
            foreach (var policy in _policies)
            {
                if (!policy.Evaluate(user, resource, context))
                {
                    SetDenialReason(policy.GetDenialReason() ?? $"Policy '{policy.Name}' denied access");
                    return false;
                }
            }
            return true;
        }
        else
        {
            // OR mode: the first child that grants ends the loop, and the denial reasons of
            // children that failed before it are discarded. With an empty array access is always
            // denied.
            foreach (var policy in _policies)
            {
                if (policy.Evaluate(user, resource, context))
                {
                    return true;
                }
            }
            SetDenialReason($"None of the policies [{string.Join(", ", _policies.Select(p => p.Name))}] granted access");
            return false;
        }
    }
}
