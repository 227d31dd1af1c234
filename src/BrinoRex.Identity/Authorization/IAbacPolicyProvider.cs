/*
 * Defines lookup of ABAC policies by resource type and action or by name, with an in-memory
 * implementation. That provider stores policies in a name-keyed dictionary and keeps separate
 * resource/action mappings that refer to policies by name, so each lookup resolves matching
 * mappings back through the dictionary.
 */
using BrinoRex.Core.Identity;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Provides policy lookup for ABAC
/// </summary>
public interface IAbacPolicyProvider
{
    /// <summary>
    /// Get policies for resource type and action
    /// </summary>
    Task<IEnumerable<IAbacPolicy>> GetPoliciesAsync(string resourceType, string action);

    /// <summary>
    /// Get policy by name
    /// </summary>
    Task<IAbacPolicy?> GetPolicyByNameAsync(string policyName);

    /// <summary>
    /// Get all policies
    /// </summary>
    Task<IEnumerable<IAbacPolicy>> GetAllPoliciesAsync();
}

/// <summary>
/// In-memory policy provider
/// </summary>
public class InMemoryAbacPolicyProvider : IAbacPolicyProvider
{
    /// <summary>
    /// Names compare case-insensitively, so "Read" and "read" share one entry.
    /// </summary>
    private readonly Dictionary<string, IAbacPolicy> _policies = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<PolicyMapping> _resourcePolicies = new();

    public void AddPolicy(IAbacPolicy policy)
    {
        // Overwrites any policy with the same name, and existing mappings then resolve to the
        // replacement.
        _policies[policy.Name] = policy;
    }

    public void AddPolicyForResource(string resourceType, string action, IAbacPolicy policy)
    {
        AddPolicy(policy);
        // Mappings are not deduplicated, so registering the same triple twice returns the policy
        // twice.
        _resourcePolicies.Add(new PolicyMapping
        {
            ResourceType = resourceType,
            Action = action,
            PolicyName = policy.Name
        });
    }

    public bool RemovePolicy(string policyName)
    {
        // The result reports only whether the name was in the dictionary, but matching mappings
        // are removed either way.
        _resourcePolicies.RemoveAll(p => p.PolicyName.Equals(policyName, StringComparison.OrdinalIgnoreCase));
        return _policies.Remove(policyName);
    }

    public Task<IEnumerable<IAbacPolicy>> GetPoliciesAsync(string resourceType, string action)
    {
        // A mapping matches when its resource type and action are each "*" or equal the argument
        // ignoring case. Unresolved or disabled policies are dropped and the rest are sorted by
        // Priority descending, so priorities 10 and 5 return 10 first.
        var policies = _resourcePolicies
            .Where(p => (p.ResourceType == "*" || p.ResourceType.Equals(resourceType, StringComparison.OrdinalIgnoreCase)) &&
                        (p.Action == "*" || p.Action.Equals(action, StringComparison.OrdinalIgnoreCase)))
            .Select(p => _policies.GetValueOrDefault(p.PolicyName))
            .Where(p => p is not null && p.IsEnabled)
            .OrderByDescending(p => p!.Priority)
            .Cast<IAbacPolicy>()
            .ToList();

        return Task.FromResult<IEnumerable<IAbacPolicy>>(policies);
    }

    public Task<IAbacPolicy?> GetPolicyByNameAsync(string policyName)
    {
        _policies.TryGetValue(policyName, out var policy);
        return Task.FromResult(policy);
    }

    public Task<IEnumerable<IAbacPolicy>> GetAllPoliciesAsync()
    {
        return Task.FromResult<IEnumerable<IAbacPolicy>>(_policies.Values.ToList());
    }

    private class PolicyMapping
    {
        public string ResourceType { get; set; } = "";
        public string Action { get; set; } = "";
        public string PolicyName { get; set; } = "";
    }
}
