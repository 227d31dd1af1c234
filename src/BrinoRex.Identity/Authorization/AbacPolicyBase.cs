using BrinoRex.Core.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Base class for implementing ABAC policies with common functionality.
/// </summary>
public abstract class AbacPolicyBase : IAbacPolicy
{
    /// <summary>
    /// Nothing here clears the reason between evaluations; derived classes that set it on denial
    /// should reset it when they permit.
    /// </summary>
    private string? _denialReason;

    /// <summary>
    /// Gets the policy name.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// Gets the policy description.
    /// </summary>
    public virtual string? Description => null;

    /// <summary>
    /// Gets the policy evaluation priority (higher = evaluated first).
    /// </summary>
    public virtual int Priority => 0;

    /// <summary>
    /// Gets whether this policy is enabled.
    /// </summary>
    public virtual bool IsEnabled => true;

    /// <summary>
    /// Evaluates the policy and returns true if the user is authorized.
    /// </summary>
    /// <typeparam name="TResource">The type of resource being accessed</typeparam>
    /// <param name="user">The current user</param>
    /// <param name="resource">The resource being accessed</param>
    /// <param name="context">Additional context for evaluation</param>
    /// <returns>True if authorized; otherwise, false</returns>
    public abstract bool Evaluate<TResource>(ICurrentUser user, TResource? resource, IDictionary<string, object>? context);

    /// <summary>
    /// Evaluates the policy asynchronously.
    /// </summary>
    public virtual Task<bool> EvaluateAsync<TResource>(ICurrentUser user, TResource? resource, IDictionary<string, object>? context)
    {
        // An exception from Evaluate is thrown by this call directly, not stored in the returned
        // task.
        return Task.FromResult(Evaluate(user, resource, context));
    }

    /// <summary>
    /// Gets the reason for policy denial, if any.
    /// </summary>
    public string? GetDenialReason()
    {
        return _denialReason;
    }

    /// <summary>
    /// Sets the denial reason (for use in derived classes).
    /// </summary>
    protected void SetDenialReason(string? reason)
    {
        _denialReason = reason;
    }

    /// <summary>
    /// Gets a value from the context dictionary with type safety.
    /// </summary>
    protected T? GetContextValue<T>(IDictionary<string, object>? context, string key, T? defaultValue)
    {
        if (context == null || !context.TryGetValue(key, out var value))
        {
            return defaultValue;
        }

        // A value of another type yields defaultValue with no conversion; "Environment.Hour" holds
        // an int, so asking for long returns the default.
        if (value is T typedValue)
        {
            return typedValue;
        }

        return defaultValue;
    }
}
