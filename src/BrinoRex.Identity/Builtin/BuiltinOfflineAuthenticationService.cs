/*
 * Demo offline-authentication service whose network state is a flag flipped only by the simulate
 * methods. CacheAuthStateAsync snapshots an authenticated user into an OfflineAuthState, and
 * GetCachedAuthStateAsync hands it back only while it is within the grace period from
 * IdentityOptions.Offline. An expired snapshot is dropped and GracePeriodExpired is raised.
 * SetCachedTimeAgo ages the snapshot so that expiry can be exercised without waiting.
 */
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Offline;

namespace BrinoRex.Identity.Builtin;

/// <summary>
/// Builtin 离线认证服务（演示版）
/// </summary>
/// <remarks>
/// 模拟离线认证功能，用于演示和测试
/// </remarks>
public class BuiltinOfflineAuthenticationService : IOfflineAuthenticationService
{
    private bool _isOffline = false;
    private OfflineAuthState? _cachedState;
    /// <summary>
    /// Grace period and access level come from IdentityOptions.Offline, not from
    /// BuiltinIdentityOptions.
    /// </summary>
    private readonly IdentityOptions _options;

    public BuiltinOfflineAuthenticationService(IdentityOptions options)
    {
        _options = options;
    }

    #region 状态属性 / Status Properties

    /// <inheritdoc />
    public bool IsOffline => _isOffline;

    /// <inheritdoc />
    public bool IsInGracePeriod => _isOffline && _cachedState?.IsWithinGracePeriod(_options.Offline.GracePeriod) == true;

    /// <inheritdoc />
    public TimeSpan? GracePeriodRemaining => _isOffline ? _cachedState?.GetGracePeriodRemaining(_options.Offline.GracePeriod) : null;

    /// <inheritdoc />
    public DateTimeOffset? LastCachedAt => _cachedState?.CachedAt;

    /// <inheritdoc />
    public OfflineAccessLevel AccessLevel => _options.Offline.AccessLevel;

    #endregion

    #region 事件 / Events

    /// <inheritdoc />
    public event Action<bool>? OfflineStatusChanged;

    /// <inheritdoc />
    public event Action? GracePeriodExpired;

    #endregion

    #region 认证状态缓存 / Auth State Caching

    /// <inheritdoc />
    public Task CacheAuthStateAsync(ICurrentUser user)
    {
        // An unauthenticated user clears any earlier snapshot instead of caching it.
        if (!user.IsAuthenticated)
        {
            _cachedState = null;
            return Task.CompletedTask;
        }

        // Lists and claims are copied, so later changes to the live user do not alter the
        // snapshot.
        _cachedState = new OfflineAuthState
        {
            UserId = user.UserId!,
            DisplayName = user.DisplayName,
            Email = user.Email,
            AvatarUrl = user.AvatarUrl,
            Roles = user.Roles.ToList(),
            Groups = user.Groups.ToList(),
            Claims = new Dictionary<string, string>(user.Claims),
            CachedAt = DateTimeOffset.UtcNow,
            LastVerifiedAt = DateTimeOffset.UtcNow
        };

        Console.WriteLine($"[BuiltinOffline] Cached auth state for user: {user.UserId}");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<ICurrentUser?> GetCachedAuthStateAsync()
    {
        if (_cachedState == null)
            return Task.FromResult<ICurrentUser?>(null);

        // 检查宽限期
        if (!_cachedState.IsWithinGracePeriod(_options.Offline.GracePeriod))
        {
            // Expiry is detected lazily here, and this check does not depend on the offline flag.
            _cachedState = null;
            GracePeriodExpired?.Invoke();
            return Task.FromResult<ICurrentUser?>(null);
        }

        // Each call wraps the same stored state in a new CachedUser.
        return Task.FromResult<ICurrentUser?>(new CachedUser(_cachedState));
    }

    /// <inheritdoc />
    public Task ClearCacheAsync()
    {
        _cachedState = null;
        Console.WriteLine("[BuiltinOffline] Cleared cached auth state");
        return Task.CompletedTask;
    }

    #endregion

    #region 初始化与监控 / Initialization and Monitoring

    /// <inheritdoc />
    public Task InitializeAsync()
    {
        Console.WriteLine("[BuiltinOffline] Initialized (mock mode)");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<bool> CheckNetworkStatusAsync() => Task.FromResult(!_isOffline);

    #endregion

    #region Mock 方法 / Mock Methods

    /// <summary>
    /// 模拟断网
    /// </summary>
    public void SimulateGoOffline()
    {
        // Events fire only on an actual transition; repeated calls do nothing.
        if (!_isOffline)
        {
            _isOffline = true;
            Console.WriteLine("[BuiltinOffline] Simulating offline mode");
            OfflineStatusChanged?.Invoke(true);
        }
    }

    /// <summary>
    /// 模拟恢复在线
    /// </summary>
    public void SimulateGoOnline()
    {
        if (_isOffline)
        {
            _isOffline = false;
            Console.WriteLine("[BuiltinOffline] Simulating online mode");
            OfflineStatusChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// 模拟宽限期过期
    /// </summary>
    public void SimulateGracePeriodExpired()
    {
        _cachedState = null;
        Console.WriteLine("[BuiltinOffline] Simulating grace period expired");
        GracePeriodExpired?.Invoke();
    }

    /// <summary>
    /// 设置模拟的缓存时间
    /// </summary>
    public void SetCachedTimeAgo(double hoursAgo)
    {
        // Without a cached state, this does nothing.
        if (_cachedState != null)
        {
            _cachedState.CachedAt = DateTimeOffset.UtcNow.AddHours(-hoursAgo);
            // Both timestamps move back together; for example, hoursAgo 30 puts CachedAt 30 hours
            // before now, beyond the default 24-hour grace period.
            _cachedState.LastVerifiedAt = _cachedState.CachedAt;
        }
    }

    #endregion
}
