/*
 * Keeps user preferences in memory, keyed by user id and then by normalized scope path. Effective
 * values are resolved by merging the stored entries along a path's ancestor chain with the
 * configured defaults. Every operation acts on the user reported by ICurrentUser; unauthenticated
 * callers get defaults or null, and their writes are dropped. Updates and clears change storage,
 * drop the cached result, re-resolve at the touched scope and raise PreferencesChanged. GetField
 * reads synchronously from a cache that holds only the configured scope's resolution, and a user
 * change empties it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Preferences;

/// <summary>
/// 内存 Mock 偏好实现，用于开发和测试。
/// 继承优先级：节点 > 父级 > 根 > 全局默认值。
/// </summary>
public class MockUserPreferencesService : IUserPreferencesService
{
    private readonly PreferencesOptions _options;
    private readonly ICurrentUser _currentUser;

    // key: userId, value: dictionary of scopePath -> UserPreferences
    private readonly Dictionary<string, Dictionary<string, UserPreferences>> _storage = new();
    /// <summary>
    /// Holds the resolution for the configured scope path only. Null means GetField has to resolve
    /// again.
    /// </summary>
    private ResolvedPreferences? _cachedPreferences;

    public MockUserPreferencesService(
        PreferencesOptions options,
        ICurrentUser currentUser)
    {
        _options = options;
        _currentUser = currentUser;

        // Without this subscription, GetField would keep serving the previous user's cached values
        // after a user switch.
        _currentUser.Changed += OnUserChanged;
    }

    public bool IsEnabled => _options.Enabled;

    public string CurrentScopePath => _options.ScopePath;

    public event Action<ResolvedPreferences>? PreferencesChanged;

    public async Task<ResolvedPreferences> GetPreferencesAsync(string? scopePath = null)
    {
        // Every entry point normalizes the path before using it, so keys written by
        // UpdatePreferencesAsync match the keys read here.
        scopePath = PreferencesResolver.NormalizePath(scopePath ?? _options.ScopePath);

        // The anonymous result is neither cached nor given a UserId.
        if (!_currentUser.IsAuthenticated || _currentUser.UserId == null)
        {
            // 未登录，返回全局默认值
            return new ResolvedPreferences
            {
                ScopePath = scopePath,
                ThemePreference = _options.DefaultTheme,
                PreferredLanguage = _options.DefaultLanguage
            };
        }

        var userId = _currentUser.UserId;
        var ancestorPaths = PreferencesResolver.GetAncestorPaths(scopePath);
        var preferences = new List<UserPreferences>();

        // 按继承链读取偏好（从根到当前节点）
        if (_storage.TryGetValue(userId, out var userStorage))
        {
            foreach (var path in ancestorPaths.AsEnumerable().Reverse())
            {
                // Ancestors with no stored entry are skipped, so the list may be shorter than the
                // chain or empty. An empty list still goes to Merge together with _options.
                if (userStorage.TryGetValue(path, out var pref))
                {
                    preferences.Add(pref);
                }
            }
        }

        var resolved = PreferencesResolver.Merge(preferences, _options);
        resolved.UserId = userId;
        resolved.ScopePath = scopePath;
        // GetField resolves with no argument, and so always asks for the configured scope. Caching
        // any other scope would hand it the wrong values.
        if (scopePath == PreferencesResolver.NormalizePath(_options.ScopePath))
        {
            _cachedPreferences = resolved;
        }
        // All work above is synchronous, so the returned task is already complete.
        return await Task.FromResult(resolved);
    }

    public async Task<UserPreferences?> GetRawPreferencesAsync(string scopePath)
    {
        scopePath = PreferencesResolver.NormalizePath(scopePath);

        if (!_currentUser.IsAuthenticated || _currentUser.UserId == null)
        {
            return null;
        }

        var userId = _currentUser.UserId;

        // Returns only the entry stored exactly at this path, with nothing inherited from
        // ancestors.
        if (_storage.TryGetValue(userId, out var userStorage) &&
            userStorage.TryGetValue(scopePath, out var pref))
        {
            return await Task.FromResult(pref);
        }

        return null;
    }

    public async Task UpdatePreferencesAsync(PreferencesUpdate update, string? scopePath = null)
    {
        scopePath = PreferencesResolver.NormalizePath(scopePath ?? _options.ScopePath);

        if (!_currentUser.IsAuthenticated || _currentUser.UserId == null)
        {
            return;
        }

        var userId = _currentUser.UserId;

        // The per-user dictionary and the per-scope entry are created on first write.
        if (!_storage.TryGetValue(userId, out var userStorage))
        {
            userStorage = new Dictionary<string, UserPreferences>();
            _storage[userId] = userStorage;
        }

        if (!userStorage.TryGetValue(scopePath, out var existing))
        {
            existing = new UserPreferences
            {
                UserId = userId,
                ScopePath = scopePath
            };
            userStorage[scopePath] = existing;
        }

        // 应用更新
        if (update.ThemePreference != null)
        {
            existing.ThemePreference = update.ThemePreference;
        }
        if (update.PreferredLanguage != null)
        {
            existing.PreferredLanguage = update.PreferredLanguage;
        }
        if (update.CustomFields != null)
        {
            // Custom fields merge key by key. Keys absent from the update remain, and a key sent
            // with a null value is stored as null, not removed.
            foreach (var (key, value) in update.CustomFields)
            {
                existing.CustomFields[key] = value;
            }
        }

        existing.UpdatedAt = DateTime.UtcNow;

        // 清除缓存，触发变更事件
        _cachedPreferences = null;
        // The cache was cleared just above, and this call refills it only when scopePath equals
        // the configured scope.
        var newPrefs = await GetPreferencesAsync(scopePath);
        PreferencesChanged?.Invoke(newPrefs);
    }

    public async Task ClearPreferencesAsync(string scopePath)
    {
        scopePath = PreferencesResolver.NormalizePath(scopePath);

        if (!_currentUser.IsAuthenticated || _currentUser.UserId == null)
        {
            return;
        }

        var userId = _currentUser.UserId;

        if (_storage.TryGetValue(userId, out var userStorage))
        {
            // Removing a scope that has no entry does nothing, but the change event below still
            // fires.
            userStorage.Remove(scopePath);
        }

        _cachedPreferences = null;
        var newPrefs = await GetPreferencesAsync(scopePath);
        PreferencesChanged?.Invoke(newPrefs);
    }

    public T? GetField<T>(string field, T? defaultValue = default)
    {
        if (_cachedPreferences == null)
        {
            // GetPreferencesAsync never waits on incomplete work, so blocking on it returns at
            // once.
            _cachedPreferences = GetPreferencesAsync().GetAwaiter().GetResult();
        }

        // 先查已知属性（这些分布在 ThemePreference / PreferredLanguage 中）
        if (field == "themePreference" && typeof(T) == typeof(string))
        {
            return (T)(object)_cachedPreferences.ThemePreference!;
        }
        if (field == "preferredLanguage" && typeof(T) == typeof(string))
        {
            return (T)(object)_cachedPreferences.PreferredLanguage!;
        }

        // 再查自定义字段
        if (_cachedPreferences.CustomFields.TryGetValue(field, out var value) && value is T t)
        {
            return t;
        }

        return defaultValue;
    }

    public async Task UpdateFieldAsync(string field, object? value)
    {
        var update = new PreferencesUpdate();

        // Field names are matched case-sensitively. The two known fields store value.ToString(); a
        // null value becomes null, which UpdatePreferencesAsync ignores, although it still creates
        // the entry, stamps UpdatedAt and raises the event.
        switch (field)
        {
            case "themePreference":
                update.ThemePreference = value?.ToString();
                break;
            case "preferredLanguage":
                update.PreferredLanguage = value?.ToString();
                break;
            default:
                update.CustomFields = new Dictionary<string, object?> { [field] = value };
                break;
        }

        // No scope is passed, so field writes always land at the configured scope path.
        await UpdatePreferencesAsync(update);
    }

    private void OnUserChanged()
    {
        _cachedPreferences = null;
    }

    /// <summary>
    /// 预设演示偏好 — 为 Mock 用户在不同层级设置偏好以演示继承机制
    /// - demo-admin: / → dark + zh-CN（全局偏好）
    /// - demo-dev: / → system + zh-CN，/devtools → dark，/devtools/ide → en-US（分层演示）
    /// </summary>
    public void SeedDemoPreferences()
    {
        // - demo-admin: / → dark + zh-CN（全局偏好）
        // - demo-dev: / → system + zh-CN，/devtools → dark，/devtools/ide → en-US（分层演示）
        _storage["demo-admin"] = new Dictionary<string, UserPreferences>
        {
            ["/"] = new UserPreferences { UserId = "demo-admin", ScopePath = "/", ThemePreference = "dark", PreferredLanguage = "zh-CN" }
        };

        // Assignment replaces the whole per-user dictionary, so any earlier updates for these two
        // ids are discarded.
        _storage["demo-dev"] = new Dictionary<string, UserPreferences>
        {
            ["/"] = new UserPreferences { UserId = "demo-dev", ScopePath = "/", ThemePreference = "system", PreferredLanguage = "zh-CN" },
            // /devtools 覆盖 theme 为 dark，language 不变（继承 / 的 zh-CN）
            ["/devtools"] = new UserPreferences { UserId = "demo-dev", ScopePath = "/devtools", ThemePreference = "dark", PreferredLanguage = null },
            // /devtools/ide 仅覆盖 language 为 en-US，theme 不变（继承 /devtools 的 dark）
            ["/devtools/ide"] = new UserPreferences { UserId = "demo-dev", ScopePath = "/devtools/ide", ThemePreference = null, PreferredLanguage = "en-US" },
        };

        // The only output is this console line, which carries no user data.
        Console.WriteLine("[BrinoRex.Identity] Demo preferences seeded.");
    }
}
