using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;

namespace BrinoRex.Identity;

/// <summary>
/// The application's authentication state: that of the OpenID Connect provider when one is given (signed out
/// otherwise), with <see cref="CurrentUser"/> kept in step with it.
/// </summary>
public class IdentityAuthenticationStateProvider : AuthenticationStateProvider
{
    /// <summary>
    /// An identity with no authentication type is unauthenticated, so this state always reads as
    /// signed out.
    /// </summary>
    private static readonly AuthenticationState SignedOut = new(new ClaimsPrincipal(new ClaimsIdentity()));

    private readonly CurrentUser _currentUser;
    private readonly AuthenticationStateProvider? _defaultProvider;

    /// <summary>
    /// Wraps <paramref name="defaultProvider"/>, the provider of the sign-in library, when there is one.
    /// </summary>
    public IdentityAuthenticationStateProvider(CurrentUser currentUser, AuthenticationStateProvider? defaultProvider)
    {
        _currentUser = currentUser;
        _defaultProvider = defaultProvider;

        if (_defaultProvider != null)
        {
            _defaultProvider.AuthenticationStateChanged += OnDefaultStateChanged;
        }
    }

    /// <inheritdoc />
    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var state = _defaultProvider != null
            ? await _defaultProvider.GetAuthenticationStateAsync()
            : SignedOut;
        // CurrentUser is updated on every read, so it follows whichever state was fetched last.
        _currentUser.SetUser(state.User);
        return state;
    }

    private void OnDefaultStateChanged(Task<AuthenticationState> task)
    {
        // Subscribers get a task that completes only after CurrentUser has been updated, so
        // awaiting it shows CurrentUser already in step.
        NotifyAuthenticationStateChanged(FollowAsync(task));
    }

    private async Task<AuthenticationState> FollowAsync(Task<AuthenticationState> task)
    {
        var state = await task;
        _currentUser.SetUser(state.User);
        return state;
    }
}
