using BrinoRex.Core.Identity;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Defines authorization policies with requirements
/// </summary>
public interface IAuthorizationPolicy
{
    /// <summary>
    /// Unique name of the policy
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Human-readable description
    /// </summary>
    string? Description { get; }

    /// <summary>
    /// Evaluate the policy
    /// </summary>
    Task<AuthorizationResult> EvaluateAsync(AuthorizationContext context);
}

/// <summary>
/// Provides policies for resource+action combinations
/// </summary>
public interface IAuthorizationPolicyProvider
{
    /// <summary>
    /// Get policy by name
    /// </summary>
    Task<IAuthorizationPolicy?> GetPolicyAsync(string policyName);

    /// <summary>
    /// Get policies for resource+action
    /// </summary>
    Task<IReadOnlyList<IAuthorizationPolicy>> GetPoliciesAsync(string resourceType, string action);
}

/// <summary>
/// In-memory policy provider with fluent builder support
/// </summary>
public class InMemoryPolicyProvider : IAuthorizationPolicyProvider
{
    /// <summary>
    /// Names are case-insensitive, and a later policy with the same name replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, IAuthorizationPolicy> _namedPolicies = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ResourceActionPolicy> _resourcePolicies = new();

    public void AddPolicy(IAuthorizationPolicy policy)
    {
        _namedPolicies[policy.Name] = policy;
    }

    /// <summary>
    /// This does not register the policy by name, so GetPolicyAsync finds it only if AddPolicy was
    /// also called.
    /// </summary>
    public void AddResourcePolicy(string resourceType, string action, IAuthorizationPolicy policy)
    {
        _resourcePolicies.Add(new ResourceActionPolicy
        {
            ResourceType = resourceType,
            Action = action,
            Policy = policy
        });
    }

    public Task<IAuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        _namedPolicies.TryGetValue(policyName, out var policy);
        return Task.FromResult(policy);
    }

    public Task<IReadOnlyList<IAuthorizationPolicy>> GetPoliciesAsync(string resourceType, string action)
    {
        // An empty ResourceType or Action matches anything. "*" is a wildcard for Action only, not
        // ResourceType. Results keep insertion order and keep duplicates.
        var policies = _resourcePolicies
            .Where(p => 
                (string.IsNullOrEmpty(p.ResourceType) || p.ResourceType.Equals(resourceType, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrEmpty(p.Action) || p.Action.Equals(action, StringComparison.OrdinalIgnoreCase) || p.Action == "*"))
            .Select(p => p.Policy)
            .ToList();

        return Task.FromResult<IReadOnlyList<IAuthorizationPolicy>>(policies);
    }

    private class ResourceActionPolicy
    {
        public string ResourceType { get; set; } = "";
        public string Action { get; set; } = "";
        public IAuthorizationPolicy Policy { get; set; } = null!;
    }
}
