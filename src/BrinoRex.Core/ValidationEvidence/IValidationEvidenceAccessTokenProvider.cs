namespace BrinoRex.Core.ValidationEvidence;

/// <summary>
/// Hands out the access token of an existing session, without starting a sign-in.
/// </summary>
public interface IValidationEvidenceAccessTokenProvider
{
    ValueTask<string?> TryGetExistingAccessTokenAsync(CancellationToken cancellationToken = default);
}
