namespace BrinoRex.Core.Identity;

/// <summary>
/// Signs users in and out and keeps the session of the current user.
/// </summary>
public interface IIdentityService
{
    ICurrentUser CurrentUser { get; }
    bool IsLoggingIn { get; }
    bool IsSessionValid { get; }

    event Action<ICurrentUser>? UserLoggedIn;
    event Action? UserLoggedOut;
    event Action? SessionExpired;

    Task InitializeAsync();
    Task LoginAsync(string? returnUrl = null, string? provider = null);
    Task LogoutAsync(string? returnUrl = null);
    Task<bool> CheckSessionAsync();
    Task<bool> RefreshTokenAsync();
    Task<string?> GetAccessTokenAsync();
}
