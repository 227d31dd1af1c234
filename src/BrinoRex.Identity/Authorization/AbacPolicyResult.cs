/*
 * Holds the outcome of one policy evaluation: a decision, the name of the policy that made it, an
 * optional reason and any obligations attached to it. The four static factories each set the
 * decision and name, and only Deny and Indeterminate also fill in Reason. AbacObligation describes
 * one obligation as an Id and Type with a parameter dictionary.
 */
using System.Collections.Generic;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Result of policy evaluation
/// </summary>
public class AbacPolicyResult
{
    public AbacDecision Decision { get; set; }
    public string? PolicyName { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add obligations to a factory-built result without a
    /// null check.
    /// </summary>
    public IList<AbacObligation> Obligations { get; set; } = new List<AbacObligation>();

    public static AbacPolicyResult Permit(string? policyName = null) => new()
    {
        Decision = AbacDecision.Permit,
        PolicyName = policyName
    };

    public static AbacPolicyResult Deny(string reason, string? policyName = null) => new()
    {
        Decision = AbacDecision.Deny,
        Reason = reason,
        PolicyName = policyName
    };

    public static AbacPolicyResult NotApplicable(string? policyName = null) => new()
    {
        Decision = AbacDecision.NotApplicable,
        PolicyName = policyName
    };

    public static AbacPolicyResult Indeterminate(string reason, string? policyName = null) => new()
    {
        Decision = AbacDecision.Indeterminate,
        Reason = reason,
        PolicyName = policyName
    };
}

public class AbacObligation
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public IDictionary<string, object?> Parameters { get; set; } = new Dictionary<string, object?>();
}
