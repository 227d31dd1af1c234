using System.Collections.Generic;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Identity.Admin.Models;

/// <summary>
/// Request to provision the OpenID Connect client a BrinoRex app signs in with.
/// </summary>
/// <param name="ClientId">Client ID the app uses.</param>
/// <param name="AppType">Native app (system browser with a loopback redirect) or web app.</param>
/// <param name="AppUrl">Base URL of the web app (web apps only).</param>
public record BrinoRexClientProvisioningRequest(
    string ClientId,
    BrinoRexClientAppType AppType,
    string? AppUrl = null);

/// <summary>
/// Outcome of provisioning a client.
/// </summary>
/// <param name="ClientId">Client ID.</param>
/// <param name="Realm">Realm the client lives in.</param>
/// <param name="Created">True when the client was created, false when an existing one was updated.</param>
/// <param name="RedirectUris">Redirect URIs the client now has.</param>
public record BrinoRexClientProvisioningResult(
    string ClientId,
    string Realm,
    bool Created,
    List<string> RedirectUris);

/// <summary>
/// Outcome of repairing the redirect URIs of native clients.
/// </summary>
/// <param name="Realm">Realm whose clients were checked.</param>
/// <param name="RepairedClientIds">Client IDs whose redirect URIs were replaced.</param>
/// <param name="RedirectUris">Redirect URIs a native client must have.</param>
public record BrinoRexNativeClientRedirectRepairResult(
    string Realm,
    List<string> RepairedClientIds,
    List<string> RedirectUris);
