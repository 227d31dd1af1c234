namespace BrinoRex.Identity.Authorization;

using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Provides access to ABAC policies from various sources.
/// </summary>
public interface IAbacPolicyProvider
{
    /// <summary>
    /// Gets ABAC policies applicable for a resource type and action.
    /// </summary>
    Task<IEnumerable<IAbacPolicy>> GetPoliciesAsync(string resourceType, string action);

    /// <summary>
    /// Gets a specific ABAC policy by name.
    /// </summary>
    Task<IAbacPolicy> GetPolicyByNameAsync(string policyName);

    /// <summary>
    /// Gets all ABAC policies.
    /// </summary>
    Task<IEnumerable<IAbacPolicy>> GetAllPoliciesAsync();
}
