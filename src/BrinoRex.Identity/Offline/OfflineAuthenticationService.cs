/*
 * Tracks browser connectivity through JS interop and keeps a persisted snapshot of the signed-in
 * user, so a CachedUser can be served while offline for a limited grace period. InitializeAsync
 * loads the snapshot stored under "offline_auth_state", reads navigator.onLine and registers
 * window online/offline handlers that call back OnOnlineStatusChanged. Both status paths raise
 * OfflineStatusChanged only on a change, and they start or stop a one-shot timer that clears the
 * snapshot and raises GracePeriodExpired when the grace period runs out. Most failures are written
 * to the console and swallowed rather than thrown.
 */
using System.Net;
using Microsoft.JSInterop;
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Offline;

/// <summary>
/// 离线认证服务实现
/// </summary>
public class OfflineAuthenticationService : IOfflineAuthenticationService, IAsyncDisposable
{
    private readonly IJSRuntime _jsRuntime;
    private readonly IIdentityStorage _storage;
    private readonly IdentityOptions _options;
    
    /// <summary>
    /// Starts false, so until the first check the service reports being online.
    /// </summary>
    private bool _isOffline;
    /// <summary>
    /// Set only after initialization gets through every step, so a failed InitializeAsync can be
    /// run again.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// In-memory copy of the persisted snapshot; null means there is no cached user.
    /// CacheAuthStateAsync, ClearCacheAsync and UpdateLastVerifiedAsync keep it in step with
    /// storage.
    /// </summary>
    private OfflineAuthState? _cachedState;
    /// <summary>
    /// Handle given to JavaScript so the page can call OnOnlineStatusChanged; it is disposed in
    /// DisposeAsync.
    /// </summary>
    private DotNetObjectReference<OfflineAuthenticationService>? _dotNetRef;
    private System.Timers.Timer? _gracePeriodTimer;

    public event Action<bool>? OfflineStatusChanged;
    public event Action? GracePeriodExpired;

    public OfflineAuthenticationService(
        IJSRuntime jsRuntime,
        IIdentityStorage storage,
        IdentityOptions options)
    {
        _jsRuntime = jsRuntime;
        _storage = storage;
        _options = options;
    }

    public bool IsOffline => _isOffline;
    
    /// <summary>
    /// True only while offline with a snapshot whose grace window, measured by OfflineAuthState
    /// against the configured GracePeriod, has not yet passed.
    /// </summary>
    public bool IsInGracePeriod
    {
        get
        {
            if (!_isOffline || _cachedState == null)
                return false;
            
            return _cachedState.IsWithinGracePeriod(_options.Offline.GracePeriod);
        }
    }
    
    /// <summary>
    /// Null when online or when there is no snapshot; otherwise it is the span the state computes.
    /// </summary>
    public TimeSpan? GracePeriodRemaining
    {
        get
        {
            if (!_isOffline || _cachedState == null)
                return null;
            
            return _cachedState.GetGracePeriodRemaining(_options.Offline.GracePeriod);
        }
    }
    
    public DateTimeOffset? LastCachedAt => _cachedState?.CachedAt;
    /// <summary>
    /// Read straight from options, not from the cached state.
    /// </summary>
    public OfflineAccessLevel AccessLevel => _options.Offline.AccessLevel;

    /// <summary>
    /// 初始化离线检测
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_isInitialized) return;

        try
        {
            // 加载缓存的认证状态
            _cachedState = await _storage.GetAsync<OfflineAuthState>("offline_auth_state");

            // 初始检查网络状态
            var wasOffline = _isOffline;
            await CheckNetworkStatusAsync();

            // 注册网络状态变化监听器
            _dotNetRef = DotNetObjectReference.Create(this);
            await SetupNetworkListenersAsync();

            // 设置宽限期定时器
            if (_cachedState != null && _isOffline && wasOffline)
            {
                SetupGracePeriodTimer();
            }

            _isInitialized = true;
            Console.WriteLine($"[BrinoRex.Identity.Offline] Initialized. Offline: {_isOffline}, HasCachedState: {_cachedState != null}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity.Offline] Initialization error: {ex.Message}");
        }
    }

    /// <summary>
    /// 检查网络状态
    /// </summary>
    public async Task<bool> CheckNetworkStatusAsync()
    {
        try
        {
            // Evaluates navigator.onLine in the page and derives the offline flag from it.
            var isOnline = await _jsRuntime.InvokeAsync<bool>("eval", "navigator.onLine");
            var wasOffline = _isOffline;
            _isOffline = !isOnline;

            // Events and timer changes happen only on a transition, so repeated checks with the
            // same result stay silent.
            if (wasOffline != _isOffline)
            {
                Console.WriteLine($"[BrinoRex.Identity.Offline] Network status changed: {(_isOffline ? "Offline" : "Online")}");
                OfflineStatusChanged?.Invoke(_isOffline);

                // 如果恢复在线，停止宽限期定时器
                if (!_isOffline)
                {
                    _gracePeriodTimer?.Stop();
                }
                else if (_cachedState != null)
                {
                    SetupGracePeriodTimer();
                }
            }

            return !_isOffline;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity.Offline] Network check error: {ex.Message}");
            // When interop fails, the method reports online but leaves _isOffline as it was.
            return true; // 默认假设在线
        }
    }

    /// <summary>
    /// 缓存认证状态
    /// </summary>
    public async Task CacheAuthStateAsync(ICurrentUser user)
    {
        // Does nothing when offline support is disabled, and an unauthenticated user wipes any
        // existing snapshot instead.
        if (!_options.Offline.Enabled) return;
        if (!user.IsAuthenticated)
        {
            await ClearCacheAsync();
            return;
        }

        try
        {
            // 使用配置中的权限声明名称
            var permissions = new List<string>();
            // The permissions claim may be a JSON array string or a single value. For example,
            // ["a","b"] becomes two entries, while malformed text starting with "[" is kept as one
            // raw string.
            if (user.Claims.TryGetValue(_options.Authorization.PermissionsClaimName, out var permStr))
            {
                if (permStr.StartsWith("["))
                {
                    try
                    {
                        var arr = System.Text.Json.JsonSerializer.Deserialize<string[]>(permStr);
                        if (arr != null) permissions.AddRange(arr);
                    }
                    catch
                    {
                        permissions.Add(permStr);
                    }
                }
                else
                {
                    permissions.Add(permStr);
                }
            }

            // 缓存客户端角色
            var clientRoles = new Dictionary<string, List<string>>();
            // Client roles are collected only for a CurrentUser instance; other ICurrentUser types
            // cache an empty map.
            if (user is CurrentUser)
            {
                // 通过声明键推断客户端ID
                // 声明格式: "{clientId}_roles" 和 "realm_roles"
                foreach (var claim in user.Claims)
                {
                    if (claim.Key.EndsWith("_roles") && claim.Key != "realm_roles")
                    {
                        // The range drops the six characters of "_roles", so "app_roles" gives
                        // client id "app"; clients with no roles are left out.
                        var clientId = claim.Key[..^6]; // 移除 "_roles" 后缀
                        var roles = user.GetClientRoles(clientId);
                        if (roles.Count > 0)
                        {
                            clientRoles[clientId] = roles.ToList();
                        }
                    }
                }
            }

            // CachedAt and LastVerifiedAt both start at now. The lists and claims are copied, so
            // later changes on the live user do not alter the snapshot.
            _cachedState = new OfflineAuthState
            {
                UserId = user.UserId,
                DisplayName = user.DisplayName,
                Email = user.Email,
                AvatarUrl = user.AvatarUrl,
                Roles = user.Roles.ToList(),
                Groups = user.Groups.ToList(),
                Permissions = permissions,
                Claims = new Dictionary<string, string>(user.Claims),
                ClientRoles = clientRoles,
                CachedAt = DateTimeOffset.UtcNow,
                LastVerifiedAt = DateTimeOffset.UtcNow,
                TokenHash = GenerateStateHash(user.UserId)
            };

            // Stored under the same key that InitializeAsync and GetCachedAuthStateAsync read.
            await _storage.SetAsync("offline_auth_state", _cachedState);
            Console.WriteLine($"[BrinoRex.Identity.Offline] Cached auth state for user: {user.UserId}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity.Offline] Cache error: {ex.Message}");
        }
    }

    /// <summary>
    /// 获取缓存的认证状态
    /// </summary>
    public async Task<ICurrentUser?> GetCachedAuthStateAsync()
    {
        if (!_options.Offline.Enabled) return null;
        // Access level None stops reads from the cache, though CacheAuthStateAsync still writes it
        // because it checks only Enabled.
        if (_options.Offline.AccessLevel == OfflineAccessLevel.None) return null;

        try
        {
            // 如果内存中没有，从存储加载
            if (_cachedState == null)
            {
                // The lazy load covers calls made before InitializeAsync.
                _cachedState = await _storage.GetAsync<OfflineAuthState>("offline_auth_state");
            }

            if (_cachedState == null) return null;

            // 检查是否在宽限期内
            if (!_cachedState.IsWithinGracePeriod(_options.Offline.GracePeriod))
            {
                // An expired snapshot is removed from memory and storage and GracePeriodExpired is
                // raised, so callers get null.
                Console.WriteLine("[BrinoRex.Identity.Offline] Grace period expired, clearing cache");
                await ClearCacheAsync();
                GracePeriodExpired?.Invoke();
                return null;
            }

            // Each call wraps the same state object, so a later UpdateLastVerifiedAsync shows
            // through an existing CachedUser until a new snapshot replaces it.
            return new CachedUser(_cachedState);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity.Offline] Get cached state error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 清除缓存
    /// </summary>
    public async Task ClearCacheAsync()
    {
        try
        {
            // Memory is cleared first, so even if the storage removal throws, the snapshot is no
            // longer served.
            _cachedState = null;
            await _storage.RemoveAsync("offline_auth_state");
            // Stopping keeps a pending expiry from firing later against a snapshot cached after
            // this clear.
            _gracePeriodTimer?.Stop();
            Console.WriteLine("[BrinoRex.Identity.Offline] Cleared cached auth state");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity.Offline] Clear cache error: {ex.Message}");
        }
    }

    /// <summary>
    /// 更新最后验证时间
    /// </summary>
    public async Task UpdateLastVerifiedAsync()
    {
        // Does nothing without a snapshot; otherwise it refreshes the timestamp in memory and
        // storage and leaves CachedAt unchanged.
        if (_cachedState == null) return;

        _cachedState.LastVerifiedAt = DateTimeOffset.UtcNow;
        await _storage.SetAsync("offline_auth_state", _cachedState);
    }

    /// <summary>
    /// JS 互操作方法：接收网络状态变化
    /// </summary>
    [JSInvokable]
    public async Task OnOnlineStatusChanged(bool isOnline)
    {
        // Called by the window handlers with navigator.onLine or a fixed value. It mirrors
        // CheckNetworkStatusAsync, but it adjusts the timer before raising the event.
        var wasOffline = _isOffline;
        _isOffline = !isOnline;

        if (wasOffline != _isOffline)
        {
            Console.WriteLine($"[BrinoRex.Identity.Offline] Network status changed (JS): {(_isOffline ? "Offline" : "Online")}");
            
            if (!_isOffline)
            {
                _gracePeriodTimer?.Stop();
            }
            else if (_cachedState != null)
            {
                SetupGracePeriodTimer();
            }

            OfflineStatusChanged?.Invoke(_isOffline);
        }
    }

    /// <summary>
    /// Defines a global registration function that stores the .NET reference and one named handler
    /// on window, then calls it; the named handler lets DisposeAsync remove it. The fallback adds
    /// anonymous handlers that pass a fixed true or false and are made inert only by deleting the
    /// stored reference. If the fallback throws, the exception reaches InitializeAsync, which logs
    /// it and stays uninitialized.
    /// </summary>
    private async Task SetupNetworkListenersAsync()
    {
        try
        {
            // 使用注册-委托模式实现可取消的事件监听
            await _jsRuntime.InvokeVoidAsync("eval", @"
                window.__brinorexOfflineRegister = function(dotNetRef) {
                    window.__brinorex_offline_dotnet = dotNetRef;
                    window.__brinorex_offline_handler = function() {
                        if (window.__brinorex_offline_dotnet) {
                            window.__brinorex_offline_dotnet.invokeMethodAsync('OnOnlineStatusChanged', navigator.onLine);
                        }
                    };
                    window.addEventListener('online', window.__brinorex_offline_handler);
                    window.addEventListener('offline', window.__brinorex_offline_handler);
                };
            ");
            await _jsRuntime.InvokeVoidAsync("__brinorexOfflineRegister", _dotNetRef);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity.Offline] Could not set up network listeners: {ex.Message}");
            // 回退到固定引用模式
            await _jsRuntime.InvokeVoidAsync("eval", @"
                window.__brinorex_offline_dotnet = null;
                window.__brinorex_offline_check = function(dotNetRef) {
                    window.__brinorex_offline_dotnet = dotNetRef;
                    window.addEventListener('online', function() {
                        if (window.__brinorex_offline_dotnet) {
                            window.__brinorex_offline_dotnet.invokeMethodAsync('OnOnlineStatusChanged', true);
                        }
                    });
                    window.addEventListener('offline', function() {
                        if (window.__brinorex_offline_dotnet) {
                            window.__brinorex_offline_dotnet.invokeMethodAsync('OnOnlineStatusChanged', false);
                        }
                    });
                };
            ");
            await _jsRuntime.InvokeVoidAsync("__brinorex_offline_check", _dotNetRef);
        }
    }

    /// <summary>
    /// If no grace time is left, the snapshot is cleared and the expiry raised on a background task
    /// instead of a timer. Otherwise any earlier timer is replaced by a one-shot timer set to the
    /// exact remaining time; for example, 90 minutes left gives an interval of 5,400,000 ms.
    /// </summary>
    private void SetupGracePeriodTimer()
    {
        if (_cachedState == null) return;

        var remaining = _cachedState.GetGracePeriodRemaining(_options.Offline.GracePeriod);
        if (remaining == null || remaining <= TimeSpan.Zero)
        {
            // 宽限期已过，清除缓存
            _ = Task.Run(async () =>
            {
                await ClearCacheAsync();
                GracePeriodExpired?.Invoke();
            });
            return;
        }

        _gracePeriodTimer?.Stop();
        _gracePeriodTimer?.Dispose();
        _gracePeriodTimer = new System.Timers.Timer(remaining.Value.TotalMilliseconds);
        // System.Timers.Timer raises Elapsed on a thread-pool thread, so GracePeriodExpired
        // subscribers may run off the UI context.
        _gracePeriodTimer.Elapsed += async (sender, e) =>
        {
            _gracePeriodTimer?.Stop();
            Console.WriteLine($"[BrinoRex.Identity.Offline] Grace period timer expired");
            await ClearCacheAsync();
            GracePeriodExpired?.Invoke();
        };
        _gracePeriodTimer.AutoReset = false;
        _gracePeriodTimer.Start();

        Console.WriteLine($"[BrinoRex.Identity.Offline] Grace period timer set for {remaining.Value.TotalMinutes:F1} minutes");
    }

    /// <summary>
    /// Takes the first 16 Base64 characters of SHA-256 over "userId:yyyyMMdd" with the UTC date, so
    /// a user gets the same value for a whole UTC day; an empty id gives an empty string.
    /// </summary>
    private static string GenerateStateHash(string userId)
    {
        if (string.IsNullOrEmpty(userId)) return "";
        var data = $"{userId}:{DateTimeOffset.UtcNow.Date:yyyyMMdd}";
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(data));
        return Convert.ToBase64String(bytes)[..16];
    }

    /// <summary>
    /// Stops and disposes the timer and the JS reference, then removes the named window handlers
    /// and the stored reference; any interop error during that cleanup is ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _gracePeriodTimer?.Stop();
        _gracePeriodTimer?.Dispose();
        _dotNetRef?.Dispose();

        try
        {
            await _jsRuntime.InvokeVoidAsync("eval", @"
                if (window.__brinorex_offline_handler) {
                    window.removeEventListener('online', window.__brinorex_offline_handler);
                    window.removeEventListener('offline', window.__brinorex_offline_handler);
                    delete window.__brinorex_offline_handler;
                }
                if (window.__brinorex_offline_dotnet) {
                    delete window.__brinorex_offline_dotnet;
                }
            ");
        }
        catch
        {
            // 忽略清理错误
        }
    }
}
