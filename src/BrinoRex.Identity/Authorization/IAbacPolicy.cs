using BrinoRex.Core.Identity;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Attribute-Based Access Control policy
/// </summary>
public interface IAbacPolicy
{
    /// <summary>
    /// Policy name
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Policy description
    /// </summary>
    string? Description { get; }

    /// <summary>
    /// Evaluate the policy
    /// </summary>
    bool Evaluate<TResource>(ICurrentUser user, TResource? resource, IDictionary<string, object?>? context);

    /// <summary>
    /// Evaluate asynchronously
    /// </summary>
    Task<bool> EvaluateAsync<TResource>(ICurrentUser user, TResource? resource, IDictionary<string, object?>? context)
    {
        // The default runs the synchronous Evaluate on the calling thread and wraps the result in
        // a completed task. Implementations whose evaluation waits on I/O should override this
        // instead.
        return Task.FromResult(Evaluate(user, resource, context));
    }

    /// <summary>
    /// Priority (higher = evaluated first)
    /// </summary>
    int Priority => 0;

    /// <summary>
    /// Whether this policy is enabled
    /// </summary>
    bool IsEnabled => true;

    /// <summary>
    /// Get denial reason (if evaluation fails)
    /// </summary>
    string? GetDenialReason() => null;
}
