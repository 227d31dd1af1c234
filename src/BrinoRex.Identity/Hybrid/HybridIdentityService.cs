/*
 * Keeps one shared current-user object in step with the local user service. It chooses between a
 * remote OIDC login and a local sign-in by user ID, and falls back to a guest account when that
 * option is on. Startup runs InitializeAsync, which prepares app-wide data, migrates bound user
 * IDs, then restores the last signed-in user or a guest. Each successful local or guest sign-in
 * sets the shared user, runs the per-user data initializers for that user's directory, and only
 * then raises UserLoggedIn. Token calls pass through to the remote service when one is given.
 */
using System.Security.Claims;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Core.IO;
using BrinoRex.Identity.Local;

namespace BrinoRex.Identity.Hybrid;

/// <summary>
/// 混合身份服务实现 — 本地优先，远程兜底。
/// 
/// 核心职责：
/// 1. 维护统一的当前用户状态
/// 2. 管理本地用户（创建/登录/退出）
/// 3. 管理本地–远程账号映射关系
/// 4. 应用启动自动登录
/// 5. 管理应用数据目录初始化
/// </summary>
public class HybridIdentityService : IIdentityService
{
    private readonly LocalIdentityOptions _localOptions;
    private readonly ILocalUserService _localUserService;
    private readonly LocalCurrentUser _currentUser;
    private readonly ILocalUserStore _store;
    private readonly IDeviceFeatures? _deviceFeatures;
    private readonly IUserDataPath? _userDataPath;
    private readonly IEnumerable<IAppDataInitializer> _initializers;
    private readonly IIdentityService? _remoteIdentityService;
    private readonly ILocalUserIdMigrationService? _userIdMigrationService;
    /// <summary>
    /// Guards the app-wide initializers so they run at most once per instance.
    /// </summary>
    private bool _appDataInitialized;

    public event Action<ICurrentUser>? UserLoggedIn;
    public event Action? UserLoggedOut;
    /// <summary>
    /// Handlers added here are discarded, so subscribers to this event are never called.
    /// </summary>
    public event Action? SessionExpired { add { } remove { } }

    public ICurrentUser CurrentUser => _currentUser;
    public bool IsLoggingIn { get; private set; }
    public bool IsSessionValid => _currentUser.IsAuthenticated;

    public HybridIdentityService(
        LocalIdentityOptions localOptions,
        ILocalUserService localUserService,
        LocalCurrentUser currentUser,
        ILocalUserStore store,
        IDeviceFeatures? deviceFeatures = null,
        IEnumerable<IAppDataInitializer>? initializers = null,
        IIdentityService? remoteIdentityService = null,
        IUserDataPath? userDataPath = null,
        ILocalUserIdMigrationService? userIdMigrationService = null)
    {
        _localOptions = localOptions;
        _localUserService = localUserService;
        _currentUser = currentUser;
        _store = store;
        _deviceFeatures = deviceFeatures;
        _userDataPath = userDataPath;
        _initializers = initializers ?? Enumerable.Empty<IAppDataInitializer>();
        _remoteIdentityService = remoteIdentityService;
        _userIdMigrationService = userIdMigrationService;
    }

    public async Task LoginAsync(string? returnUrl = null, string? provider = null)
    {
        IsLoggingIn = true;
        try
        {
            // Only the "oidc" provider with a remote service configured goes remote; that path
            // returns without touching the local current user or raising UserLoggedIn here.
            if (provider == "oidc" && _remoteIdentityService != null)
            {
                await _remoteIdentityService.LoginAsync(returnUrl, provider);
                return;
            }

            // Otherwise returnUrl is used as a local user ID; when it is null, nothing is signed
            // in.
            if (returnUrl != null)
            {
                var currentUser = await _localUserService.GetCurrentUserAsync();
                // If the local service already has this user as current, SignInAsync is skipped,
                // so the stored last-login time and last signed-in ID are left as they are.
                if (currentUser?.UserId == returnUrl)
                {
                    _currentUser.SetUser(currentUser);
                    await EnsureUserDataInitializedAsync(currentUser.UserId);
                    UserLoggedIn?.Invoke(_currentUser);
                    return;
                }

                // Sign-in is attempted without a password; on failure the shared user is left
                // unchanged and no event fires.
                var success = await _localUserService.SignInAsync(returnUrl);
                if (success)
                {
                    var user = await _localUserService.GetCurrentUserAsync();
                    if (user != null)
                    {
                        _currentUser.SetUser(user);
                        await EnsureUserDataInitializedAsync(user.UserId);
                        UserLoggedIn?.Invoke(_currentUser);
                    }
                }
            }
        }
        finally
        {
            // Reset in finally so a login that throws does not leave the flag on.
            IsLoggingIn = false;
        }
    }

    public async Task LogoutAsync(string? returnUrl = null)
    {
        // With guests allowed, logging out switches to the guest account and raises UserLoggedIn
        // instead of UserLoggedOut.
        if (_localOptions.AllowGuest)
        {
            var guest = await _localUserService.GetOrCreateGuestAsync();
            await _localUserService.SignInAsync(guest.UserId);
            // The result of SignInAsync is not checked; if the service has no current user
            // afterwards, the guest object itself is used.
            var refreshedGuest = await _localUserService.GetCurrentUserAsync() ?? guest;
            _currentUser.SetUser(refreshedGuest);
            await EnsureUserDataInitializedAsync(refreshedGuest.UserId);
            UserLoggedIn?.Invoke(_currentUser);
        }
        else
        {
            // The local sign-out also clears the stored last signed-in ID, so the next
            // InitializeAsync has no user to restore.
            _currentUser.Clear();
            await _localUserService.SignOutAsync();
            UserLoggedOut?.Invoke();
        }
    }

    /// <summary>
    /// Without a remote service there is no token: a refresh reports false and the access token is
    /// null.
    /// </summary>
    public Task<bool> RefreshTokenAsync()
        => _remoteIdentityService?.RefreshTokenAsync() ?? Task.FromResult(false);

    public Task<string?> GetAccessTokenAsync()
        => _remoteIdentityService?.GetAccessTokenAsync() ?? Task.FromResult<string?>(null);

    /// <summary>
    /// Reflects only the local shared user, not any remote session.
    /// </summary>
    public Task<bool> CheckSessionAsync()
        => Task.FromResult(_currentUser.IsAuthenticated);

    public async Task InitializeAsync()
    {
        await EnsureAppDataInitializedAsync();

        // Migration runs before the last signed-in ID is read, because it may rewrite that ID and
        // the stored user IDs to their canonical sync IDs.
        if (_userIdMigrationService != null)
            await _userIdMigrationService.MigrateBoundUsersAsync();

        // When auto sign-in is off, the guest fallback below is skipped too, leaving no user
        // signed in.
        if (!_localOptions.AutoSignInLastUser) return;

        var lastUserId = await _store.GetLastSignedInUserIdAsync();

        if (lastUserId != null)
        {
            await LoginAsync(lastUserId);
        }

        // Reached both when no last user was stored and when restoring that user did not sign
        // anyone in.
        if (!_currentUser.IsAuthenticated && _localOptions.AllowGuest)
        {
            var guest = await _localUserService.GetOrCreateGuestAsync();
            await _localUserService.SignInAsync(guest.UserId);
            var refreshedGuest = await _localUserService.GetCurrentUserAsync() ?? guest;
            _currentUser.SetUser(refreshedGuest);
            await EnsureUserDataInitializedAsync(refreshedGuest.UserId);
            UserLoggedIn?.Invoke(_currentUser);
        }
    }

    private async Task EnsureAppDataInitializedAsync()
    {
        if (_appDataInitialized)
            return;

        // The flag is set before the initializers run, so a later call does not rerun them even if
        // one throws or no directory is found.
        _appDataInitialized = true;
        // The user-data path root wins over the device directory; with neither set, no initializer
        // runs.
        var appDataDir = _userDataPath?.AppDataRoot ?? _deviceFeatures?.AppDataDirectory;
        if (string.IsNullOrEmpty(appDataDir))
            return;

        foreach (var initializer in _initializers)
            await initializer.InitializeAppDataAsync(appDataDir);
    }

    private async Task EnsureUserDataInitializedAsync(string userId)
    {
        // Example: with no user-data path and a device directory D, user "anna" gets D/users/anna;
        // with neither, or with an empty user ID, the initializers are skipped.
        var userDataDir = _userDataPath?.GetUserHome(userId);
        if (string.IsNullOrEmpty(userDataDir))
        {
            var appDataDir = _deviceFeatures?.AppDataDirectory;
            if (string.IsNullOrEmpty(appDataDir) || string.IsNullOrEmpty(userId))
                return;

            userDataDir = Path.Combine(appDataDir, "users", userId);
        }

        foreach (var initializer in _initializers)
            await initializer.InitializeUserDataAsync(userDataDir, userId);
    }
}
