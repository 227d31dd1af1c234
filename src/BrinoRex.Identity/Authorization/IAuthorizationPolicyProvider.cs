namespace BrinoRex.Identity.Authorization;

using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Simple authorization policy provider interface.
/// </summary>
public interface IAuthorizationPolicyProvider
{
    Task<IAuthorizationPolicy> GetPolicyAsync(string policyName);
    Task<IReadOnlyList<IAuthorizationPolicy>> GetPoliciesAsync(string resourceType, string action);
}
