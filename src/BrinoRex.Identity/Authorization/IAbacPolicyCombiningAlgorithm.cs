namespace BrinoRex.Identity.Authorization;

using System.Collections.Generic;

/// <summary>
/// Algorithm for combining multiple policy results.
/// </summary>
public interface IAbacPolicyCombiningAlgorithm
{
    /// <summary>
    /// Combines multiple policy results into a single decision.
    /// </summary>
    AbacPolicyResult Combine(IEnumerable<AbacPolicyResult> results);
}
