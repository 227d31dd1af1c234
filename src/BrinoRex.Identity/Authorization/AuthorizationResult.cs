namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Result of authorization evaluation
/// </summary>
public class AuthorizationResult
{
    /// <summary>
    /// Whether authorization succeeded
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// Failure reason (if not succeeded)
    /// </summary>
    public string? FailureReason { get; init; }

    /// <summary>
    /// Create a successful result
    /// </summary>
    public static AuthorizationResult Success() => new() { Succeeded = true };

    /// <summary>
    /// Create a failed result
    /// </summary>
    public static AuthorizationResult Fail(string reason) => new()
    {
        Succeeded = false,
        FailureReason = reason
    };
}
