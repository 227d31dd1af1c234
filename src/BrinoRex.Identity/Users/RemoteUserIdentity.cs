namespace BrinoRex.Identity.Users;

/// <summary>
/// Stable identity fields used to derive a canonical local user ID for remote users.
/// </summary>
/// <param name="ProviderType">Authentication provider type, for example "oidc".</param>
/// <param name="Issuer">Remote issuer or authority URL.</param>
/// <param name="Realm">Optional realm/tenant name within the issuer.</param>
/// <param name="ClientId">Optional client/application ID.</param>
/// <param name="Subject">Remote subject identifier, for example Keycloak user ID.</param>
public sealed record RemoteUserIdentity(
    string ProviderType,
    string Issuer,
    string? Realm,
    string? ClientId,
    string Subject);
