using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using BrinoRex.Core.Identity;
using BrinoRex.Core.ValidationEvidence;

namespace BrinoRex.Identity;

/// <summary>
/// Signs users in and out through the OpenID Connect sign-in library.
/// </summary>
/// <remarks>
/// Sign-in and sign-out go to the "login" and "logout" actions of the authentication page, which the callback
/// paths of <see cref="OpenIdConnectOptions"/> name; the library runs the flow there and reports the new state to
/// <see cref="IdentityAuthenticationStateProvider"/>, whose changes raise <see cref="UserLoggedIn"/> and
/// <see cref="UserLoggedOut"/>. Tokens come from the library's <see cref="IAccessTokenProvider"/>.
/// </remarks>
public class IdentityService : IIdentityService, IValidationEvidenceAccessTokenProvider
{
    /// <summary>
    /// Every step of sign-in and sign-out runs through the library's pages; this class only
    /// navigates there and reacts to the state it reports.
    /// </summary>
    private readonly IdentityOptions _options;
    private readonly CurrentUser _currentUser;
    private readonly IdentityAuthenticationStateProvider _stateProvider;
    private readonly NavigationManager _navigationManager;
    private readonly IAccessTokenProvider? _tokenProvider;

    private bool _isLoggingIn;
    private bool _sessionExpired;
    private bool _isInitialized;
    /// <summary>
    /// The user id last reported through UserLoggedIn or UserLoggedOut; it is null when signed out
    /// and "" for a signed-in user without an id.
    /// </summary>
    private string? _signedInUserId;

    /// <summary>
    /// Creates the service; <paramref name="tokenProvider"/> is absent when no sign-in library is registered.
    /// </summary>
    public IdentityService(
        IdentityOptions options,
        CurrentUser currentUser,
        IdentityAuthenticationStateProvider stateProvider,
        NavigationManager navigationManager,
        IAccessTokenProvider? tokenProvider)
    {
        _options = options;
        _currentUser = currentUser;
        _stateProvider = stateProvider;
        _navigationManager = navigationManager;
        _tokenProvider = tokenProvider;

        // State changes, not LoginAsync or LogoutAsync, are what raise the login and logout events
        // and clear the flags.
        _stateProvider.AuthenticationStateChanged += OnAuthenticationStateChanged;
    }

    /// <inheritdoc />
    public ICurrentUser CurrentUser => _currentUser;

    /// <inheritdoc />
    public bool IsLoggingIn => _isLoggingIn;

    /// <inheritdoc />
    public bool IsSessionValid => _currentUser.IsAuthenticated && !_sessionExpired;

    /// <inheritdoc />
    public event Action<ICurrentUser>? UserLoggedIn;

    /// <inheritdoc />
    public event Action? UserLoggedOut;

    /// <inheritdoc />
    public event Action? SessionExpired;

    /// <summary>
    /// Reads the current authentication state into <see cref="CurrentUser"/>.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_isInitialized)
            return;
        // Set before the await, so a second call made while the first is still reading returns at
        // once.
        _isInitialized = true;

        await _stateProvider.GetAuthenticationStateAsync();
        // Sets the baseline, so a later state change for the same user raises no UserLoggedIn.
        _signedInUserId = SignedInUserId;
    }

    /// <inheritdoc />
    public Task LoginAsync(string? returnUrl = null, string? provider = null)
    {
        // Cleared only by the next authentication state change, since navigation leaves the page.
        _isLoggingIn = true;
        // Without OpenIdConnect options, the default callback path is used.
        var callbackPath = _options.OpenIdConnect?.CallbackPath ?? new OpenIdConnectOptions().CallbackPath;
        _navigationManager.NavigateToLogin(ActionPath(callbackPath, RemoteAuthenticationActions.LogIn),
            new InteractiveRequestOptions
            {
                Interaction = InteractionType.SignIn,
                ReturnUrl = returnUrl ?? _navigationManager.Uri
            });
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task LogoutAsync(string? returnUrl = null)
    {
        // "/authentication/logout-callback" gives "/authentication/logout".
        var callbackPath = _options.OpenIdConnect?.SignedOutCallbackPath ?? new OpenIdConnectOptions().SignedOutCallbackPath;
        _navigationManager.NavigateToLogout(ActionPath(callbackPath, RemoteAuthenticationActions.LogOut), returnUrl);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Whether the user is signed in and, where there is a sign-in library, still gets an access token.
    /// </summary>
    public async Task<bool> CheckSessionAsync()
    {
        // Makes sure the baseline user id is set before the state is read again.
        await InitializeAsync();
        await _stateProvider.GetAuthenticationStateAsync();
        if (!_currentUser.IsAuthenticated)
            return false;

        // Without a sign-in library, being signed in is enough; otherwise a token must still be
        // obtainable.
        return _tokenProvider == null || await GetAccessTokenAsync() != null;
    }

    /// <summary>
    /// Asks the sign-in library for a current token; it renews an expiring one on its own.
    /// </summary>
    public async Task<bool> RefreshTokenAsync() => await GetAccessTokenAsync() != null;

    /// <summary>
    /// The access token of the session, or null when there is none; a signed-in user whose token can no longer be
    /// had without signing in again ends the session (<see cref="SessionExpired"/>).
    /// </summary>
    public async Task<string?> GetAccessTokenAsync()
    {
        if (_tokenProvider == null)
            return null;

        var result = await _tokenProvider.RequestAccessToken();
        if (result.TryGetToken(out var token))
        {
            // Clearing the flag lets a later failure raise SessionExpired again.
            _sessionExpired = false;
            return token.Value;
        }

        // Raised once per expiry and only for a signed-in user; an anonymous failure just returns
        // null.
        if (_currentUser.IsAuthenticated && !_sessionExpired)
        {
            _sessionExpired = true;
            SessionExpired?.Invoke();
        }
        return null;
    }

    /// <inheritdoc />
    public async ValueTask<string?> TryGetExistingAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only before the request; the token request itself does not take
        // it.
        cancellationToken.ThrowIfCancellationRequested();
        return _currentUser.IsAuthenticated ? await GetAccessTokenAsync() : null;
    }

    /// <summary>
    /// Async void because it is an event handler; a failed state is logged and ignored, leaving
    /// every flag as it was.
    /// </summary>
    private async void OnAuthenticationStateChanged(Task<AuthenticationState> task)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] Authentication state error: {ex.Message}");
            return;
        }

        // A new state from the sign-in library is a new session
        _isLoggingIn = false;
        _sessionExpired = false;
        var userId = SignedInUserId;
        // Same user, or still signed out: a token renewal that reports the same user raises no
        // event.
        if (userId == _signedInUserId)
            return;

        _signedInUserId = userId;
        if (userId != null)
            UserLoggedIn?.Invoke(_currentUser);
        else
            UserLoggedOut?.Invoke();
    }

    /// <summary>
    /// "" rather than null, so a signed-in user with no id still differs from a signed-out one.
    /// </summary>
    private string? SignedInUserId => _currentUser.IsAuthenticated ? _currentUser.UserId ?? "" : null;

    // The route of another action on the page that serves the callback path: "/authentication/login-callback"
    // gives "/authentication/login".
    internal static string ActionPath(string callbackPath, string action) =>
        callbackPath[..(callbackPath.LastIndexOf('/') + 1)] + action;
}
