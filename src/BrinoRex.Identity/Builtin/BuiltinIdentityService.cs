/*
 * Demo sign-in service that picks users from the configured Users list and keeps the chosen user
 * id in optional storage so a reload can restore it. InitializeAsync runs once and restores from
 * storage, then falls back to the default user, then to a guest. LoginAsAsync is the single path
 * that sets the user, issues a token, updates the shared BuiltinCurrentUser, persists the id and
 * raises UserLoggedIn; other methods reuse it. A session counts as valid only while both a user
 * and a token exist, so a guest has no valid session.
 */
using BrinoRex.Core.Identity;
using BrinoRex.Core.ValidationEvidence;

namespace BrinoRex.Identity.Builtin;

/// <summary>
/// 内置身份认证服务
/// <para>
/// 已迁移到基于 <see cref="IIdentityStorage"/>（文档/MET/blob 通用存储）的持久化层，
/// 使用 key <c>builtin_logged_in_user</c> 维护当前登录用户的跨刷新会话；
/// 保留原有公共 API 兼容（LoginAsAsync / LogoutAsync / CheckSessionAsync 等）。
/// </para>
/// </summary>
public class BuiltinIdentityService : IIdentityService, IValidationEvidenceAccessTokenProvider
{
    /// <summary>
    /// Only the user id is stored; the full user is looked up again in the configured Users list on
    /// restore.
    /// </summary>
    private const string STORAGE_KEY_USER_ID = "builtin_logged_in_user";

    private readonly BuiltinIdentityOptions _options;
    private readonly BuiltinCurrentUser _currentUser;
    private readonly IIdentityStorage? _storage;

    private BuiltinUser? _loggedInUser;
    private string? _accessToken;
    private bool _isLoggingIn;
    /// <summary>
    /// Set at the start of InitializeAsync so later calls, including those from CheckSessionAsync,
    /// return at once.
    /// </summary>
    private bool _isInitialized;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="options">内置认证选项</param>
    /// <param name="currentUser">当前用户实例</param>
    /// <param name="storage">可选的存储服务（用于跨刷新持久化登录状态）</param>
    public BuiltinIdentityService(BuiltinIdentityOptions options, BuiltinCurrentUser currentUser, IIdentityStorage? storage = null)
    {
        _options = options;
        _currentUser = currentUser;
        _storage = storage;
    }

    /// <summary>
    /// 从持久化存储中恢复当前登录用户（应用启动时由上层调用）。
    /// 若未找到持久化记录，则按默认用户 / 访客模式回退（保持原有演示行为）。
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_isInitialized)
            return;
        // The flag is set before any await, so a second call made while the first is still
        // awaiting storage also returns immediately.
        _isInitialized = true;

        if (_storage != null)
        {
            try
            {
                var userId = await _storage.GetAsync<string>(STORAGE_KEY_USER_ID);
                if (!string.IsNullOrEmpty(userId))
                {
                    // A stored id that is no longer in Users is ignored, and the fallback path
                    // runs instead.
                    var restored = _options.Users.FirstOrDefault(u => u.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase));
                    if (restored != null)
                    {
                        _loggedInUser = restored;
                        _accessToken = GenerateAccessToken(restored);
                        // Restoring raises Changed on the current user but not UserLoggedIn, and
                        // does not write storage again.
                        _currentUser.SetUser(restored);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Storage failures are logged and treated as "nothing stored", so startup
                // continues with the fallback.
                Console.WriteLine($"[BrinoRex.Identity] InitializeAsync storage error: {ex.Message}");
            }
        }

        // 回退：按默认用户或访客
        if (_loggedInUser == null && _options.DefaultUser != null)
        {
            // The default user goes through LoginAsAsync, so it is persisted and UserLoggedIn
            // fires.
            await LoginAsAsync(_options.DefaultUser);
            return;
        }

        if (_loggedInUser == null && _options.AllowGuest)
        {
            // A guest gets no token and is not persisted, so IsSessionValid stays false.
            var guest = CreateGuestUser();
            _loggedInUser = guest;
            _currentUser.SetUser(guest);
        }
    }

    /// <inheritdoc />
    public ICurrentUser CurrentUser => _currentUser;

    /// <inheritdoc />
    public bool IsLoggingIn => _isLoggingIn;

    /// <inheritdoc />
    public bool IsSessionValid => _loggedInUser != null && _accessToken != null;

    /// <inheritdoc />
    public bool IsGuestMode => _loggedInUser?.IsGuest ?? false;

    /// <inheritdoc />
    public event Action<ICurrentUser>? UserLoggedIn;

    /// <inheritdoc />
    public event Action? UserLoggedOut;

    /// <inheritdoc />
    public event Action? SessionExpired;

    /// <inheritdoc />
    public async Task LoginAsync(string? returnUrl = null, string? provider = null)
    {
        _isLoggingIn = true;
        try
        {
            // With demo login off or no users, the call returns without changing state.
            if (_options.EnableDemoLogin && _options.Users.Count > 0)
            {
                // 演示模式下自动登录第一个用户
                await LoginAsAsync(_options.Users[0]);
            }
        }
        finally
        {
            _isLoggingIn = false;
        }
    }

    /// <inheritdoc />
    public async Task<bool> CheckSessionAsync()
    {
        await InitializeAsync();
        return IsSessionValid;
    }

    /// <inheritdoc />
    public async Task LogoutAsync(string? returnUrl = null)
    {
        // Storage is cleared first; if removal throws, the in-memory user stays signed in.
        if (_storage != null)
            await _storage.RemoveAsync(STORAGE_KEY_USER_ID);

        if (_options.AllowGuest)
        {
            // 登出后回退到访客模式
            var guest = CreateGuestUser();
            _loggedInUser = guest;
            _accessToken = null;
            _currentUser.SetUser(guest);
            // Falling back to a guest raises UserLoggedIn, not UserLoggedOut.
            UserLoggedIn?.Invoke(_currentUser);
        }
        else
        {
            _loggedInUser = null;
            _accessToken = null;
            _currentUser.Clear();
            UserLoggedOut?.Invoke();
        }
    }

    /// <inheritdoc />
    public Task<bool> RefreshTokenAsync()
    {
        if (_loggedInUser != null)
        {
            // 模拟 Token 刷新
            _accessToken = GenerateAccessToken(_loggedInUser);
            return Task.FromResult(true);
        }
        return Task.FromResult(false);
    }

    /// <inheritdoc />
    public Task<string?> GetAccessTokenAsync() => Task.FromResult(_accessToken);

    /// <inheritdoc />
    public ValueTask<string?> TryGetExistingAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_accessToken);
    }

    /// <summary>
    /// 以指定用户登录（演示用）
    /// </summary>
    public async Task LoginAsAsync(BuiltinUser user)
    {
        _loggedInUser = user;
        _accessToken = GenerateAccessToken(user);
        // Memory is updated before the storage write, so if SetAsync throws the user is already
        // set but UserLoggedIn is not raised.
        _currentUser.SetUser(user);

        if (_storage != null)
            await _storage.SetAsync(STORAGE_KEY_USER_ID, user.UserId);

        UserLoggedIn?.Invoke(_currentUser);
    }

    /// <summary>
    /// 以指定用户ID登录（演示用）
    /// </summary>
    public Task LoginAsAsync(string userId)
    {
        var user = _options.Users.FirstOrDefault(u =>
            u.UserId.Equals(userId, StringComparison.OrdinalIgnoreCase));

        // The method is not async, so an unknown id throws at the call itself rather than from the
        // returned task.
        return user != null
            ? LoginAsAsync(user)
            : throw new InvalidOperationException($"User '{userId}' not found in demo users.");
    }

    /// <inheritdoc />
    public void SimulateTokenExpiration()
    {
        // Only the token is cleared; the user stays set, so IsSessionValid turns false and
        // RefreshTokenAsync can issue a new token.
        _accessToken = null;
        SessionExpired?.Invoke();
    }

    /// <summary>
    /// 获取可用的演示用户列表
    /// </summary>
    public IReadOnlyList<BuiltinUser> GetAvailableUsers() => _options.Users;

    /// <summary>
    /// 触发用户信息变更事件（如设备名称通过 UsernameGeneratorService 自动回写后）
    /// </summary>
    public void NotifyUserChanged()
    {
        // Fires for a guest too, but not when nobody is set.
        if (_loggedInUser != null)
        {
            _currentUser.NotifyChanged();
        }
    }


    private BuiltinUser CreateGuestUser()
    {
        return new BuiltinUser
        {
            UserId = _options.GuestUserId,
            DisplayName = _options.GuestDisplayName,
            IsGuest = true
        };
    }

    private string GenerateAccessToken(BuiltinUser user)
    {
        // 模拟生成 Token
        var payload = $"{user.UserId}:{user.DisplayName}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        // The payload is "id:name:unixSeconds"; two calls within the same second for the same user
        // give the same token.
        var base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload));
        return $"builtin.{base64}.signature";
    }
}
