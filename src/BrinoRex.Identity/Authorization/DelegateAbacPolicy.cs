/*
 * Wraps a caller-supplied function as a policy, with the name, description and priority fixed at
 * construction. Evaluation is passed straight to that function with the resource typed as object.
 */
using BrinoRex.Core.Identity;
using System.Collections.Generic;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Policy from a lambda expression
/// </summary>
public class DelegateAbacPolicy : AbacPolicyBase
{
    private readonly string _name;
    private readonly string? _description;
    private readonly Func<ICurrentUser, object?, IDictionary<string, object?>?, bool> _evaluator;
    private readonly int _priority;

    public DelegateAbacPolicy(
        string name,
        Func<ICurrentUser, object?, IDictionary<string, object?>?, bool> evaluator,
        string? description = null,
        int priority = 0)
    {
        _name = name;
        _evaluator = evaluator;
        _description = description;
        _priority = priority;
    }

    public override string Name => _name;
    public override string? Description => _description;
    public override int Priority => _priority;

    public override bool Evaluate<TResource>(ICurrentUser user, TResource? resource, IDictionary<string, object?>? context)
        where TResource : default
    {
        // A resource of value type is boxed when passed as object. This method sets no denial
        // reason itself, so a false from the evaluator carries no explanation from here.
        return _evaluator(user, resource, context);
    }
}
