/*
 * Extension methods that point an IdentityOptions instance at one of three OpenID Connect
 * providers. Each one sets Mode to OpenIdConnect and replaces the whole OpenIdConnect block, so a
 * later call discards an earlier one's settings. Each returns the same instance so calls can be
 * chained.
 */
using System.Collections.Generic;

namespace BrinoRex.Identity;

/// <summary>
/// Extension methods for identity options.
/// </summary>
public static class IdentityOptionsExtensions
{
    /// <summary>
    /// Configures Keycloak authentication.
    /// </summary>
    public static IdentityOptions UseKeycloak(
        this IdentityOptions options,
        string authority,
        string clientId,
        IEnumerable<string>? additionalScopes = null)
    {
        options.Mode = AuthenticationMode.OpenIdConnect;
        // The code response type and the openid, profile and email scopes are set here; everything
        // else in the block keeps the defaults of a new OpenIdConnectOptions.
        options.OpenIdConnect = new OpenIdConnectOptions
        {
            Authority = authority,
            ClientId = clientId,
            ResponseType = "code",
            Scopes = new List<string> { "openid", "profile", "email" }
        };

        // Extra scopes are appended after the three defaults without removing duplicates, so
        // passing "openid" again lists it twice.
        if (additionalScopes != null)
        {
            options.OpenIdConnect.Scopes.AddRange(additionalScopes);
        }

        return options;
    }

    /// <summary>
    /// Configures Auth0 authentication.
    /// </summary>
    public static IdentityOptions UseAuth0(
        this IdentityOptions options,
        string domain,
        string clientId,
        string? audience = null)
    {
        options.Mode = AuthenticationMode.OpenIdConnect;
        options.OpenIdConnect = new OpenIdConnectOptions
        {
            Authority = $"https://{domain}",
            ClientId = clientId,
            ResponseType = "code",
            Scopes = ["openid", "profile", "email"]
        };

        // Null and empty audiences are skipped, so the provider receives an audience parameter
        // only when a value is given.
        if (!string.IsNullOrEmpty(audience))
        {
            options.OpenIdConnect.AdditionalParameters["audience"] = audience;
        }

        return options;
    }

    /// <summary>
    /// Configures Azure AD authentication.
    /// </summary>
    public static IdentityOptions UseAzureAD(
        this IdentityOptions options,
        string tenantId,
        string clientId)
    {
        options.Mode = AuthenticationMode.OpenIdConnect;
        options.OpenIdConnect = new OpenIdConnectOptions
        {
            Authority = $"https://login.microsoftonline.com/{tenantId}/v2.0",
            ClientId = clientId,
            ResponseType = "code",
            Scopes = ["openid", "profile", "email"]
        };

        return options;
    }
}
