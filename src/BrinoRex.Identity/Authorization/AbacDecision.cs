namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Decision produced by an ABAC policy evaluation.
/// </summary>
public enum AbacDecision
{
    /// <summary>Access is permitted.</summary>
    Permit,

    /// <summary>Access is denied.</summary>
    Deny,

    /// <summary>The policy does not apply to the request.</summary>
    NotApplicable,

    /// <summary>The decision could not be determined.</summary>
    Indeterminate
}
