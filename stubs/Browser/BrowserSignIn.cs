// Stand-in for the sign-in side of Blazor WebAssembly's OpenID Connect library (its RemoteAuthenticationService,
// which runs the flow in the browser): the AuthenticationStateProvider that hands out the signed-in principal and
// the IAccessTokenProvider that hands out its access token. SignIn and SignOut stand for a finished flow on the
// authentication page; EndSession for a session the identity provider no longer renews.
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;

namespace BrinoRex.Stubs.Browser;

/// <summary>
/// An OpenID Connect sign-in whose flow has already run.
/// </summary>
public sealed class BrowserSignIn : AuthenticationStateProvider, IAccessTokenProvider
{
    private static readonly AuthenticationState SignedOut = new(new ClaimsPrincipal(new ClaimsIdentity()));

    private AuthenticationState _state = SignedOut;

    /// <summary>
    /// The access token of the session; null when signed out or the session has ended.
    /// </summary>
    public string? AccessToken { get; private set; }

    /// <summary>
    /// Signs in a user with the claims of its ID token and issues a new access token.
    /// </summary>
    public void SignIn(params Claim[] claims)
    {
        _state = new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims, "oidc", "name", "roles")));
        AccessToken = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
        NotifyAuthenticationStateChanged(Task.FromResult(_state));
    }

    /// <summary>
    /// Signs the user out.
    /// </summary>
    public void SignOut()
    {
        _state = SignedOut;
        AccessToken = null;
        NotifyAuthenticationStateChanged(Task.FromResult(_state));
    }

    /// <summary>
    /// Ends the session at the identity provider: the user stays signed in, but no token can be had any more.
    /// </summary>
    public void EndSession() => AccessToken = null;

    /// <inheritdoc />
    public override Task<AuthenticationState> GetAuthenticationStateAsync() => Task.FromResult(_state);

    /// <inheritdoc />
    public ValueTask<AccessTokenResult> RequestAccessToken() => RequestAccessToken(new AccessTokenRequestOptions());

    /// <inheritdoc />
    public ValueTask<AccessTokenResult> RequestAccessToken(AccessTokenRequestOptions options)
    {
        var result = AccessToken != null
            ? new AccessTokenResult(AccessTokenResultStatus.Success,
                new AccessToken { Value = AccessToken, Expires = DateTimeOffset.UtcNow.AddMinutes(5), GrantedScopes = options.Scopes?.ToList() ?? [] },
                null, null)
            : new AccessTokenResult(AccessTokenResultStatus.RequiresRedirect, null!, RemoteAuthenticationDefaults.LoginPath, null);
        return ValueTask.FromResult(result);
    }
}
