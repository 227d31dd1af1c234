/*
 * Serves the current user's shared profile from an in-memory dictionary kept per user id, but only
 * while the feature flag is on and the identity service reports an authenticated user; otherwise
 * reads return null or the caller's default and writes do nothing. A profile is created lazily
 * from the current user's avatar and display name plus fixed defaults the first time it is read,
 * updated or synced. Updates map known field names and aliases to string properties and send
 * everything else to CustomFields, then raise ProfileChanged, which the admin service mirrors.
 * Login triggers a sync that only fills in a missing profile; logout keeps every cached entry.
 */
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Builtin;

/// <summary>
/// 内置共享配置服务 - Mock 实现
/// </summary>
public class BuiltinSharedProfileService : ISharedProfileService
{
    private readonly BuiltinIdentityOptions _options;
    private readonly BuiltinIdentityService _identityService;
    /// <summary>
    /// Entries survive logout, so a returning user gets back the profile they left.
    /// </summary>
    private readonly Dictionary<string, SharedProfile> _profiles = new();

    public bool IsEnabled => _options.EnableSharedProfile;

    public event Action<SharedProfile>? ProfileChanged;

    public BuiltinSharedProfileService(
        BuiltinIdentityOptions options,
        BuiltinIdentityService identityService)
    {
        _options = options;
        _identityService = identityService;

        _identityService.UserLoggedIn += OnUserLoggedIn;
        _identityService.UserLoggedOut += OnUserLoggedOut;
    }

    public Task<SharedProfile?> GetSharedProfileAsync()
    {
        // Both guards are checked on every call, so after logout nothing is returned even though
        // the cache still holds data.
        if (!IsEnabled || !_identityService.CurrentUser.IsAuthenticated)
            return Task.FromResult<SharedProfile?>(null);

        var userId = _identityService.CurrentUser.UserId;
        if (_profiles.TryGetValue(userId, out var profile))
            return Task.FromResult<SharedProfile?>(profile);

        // 返回默认配置
        profile = CreateDefaultProfile(userId);
        // Creating the default on read stores it without raising ProfileChanged, so the admin view
        // does not learn of it until an update.
        _profiles[userId] = profile;
        return Task.FromResult<SharedProfile?>(profile);
    }

    public Task UpdateSharedProfileAsync(IDictionary<string, object?> updates)
    {
        if (!IsEnabled || !_identityService.CurrentUser.IsAuthenticated)
            return Task.CompletedTask;

        var userId = _identityService.CurrentUser.UserId;
        if (!_profiles.TryGetValue(userId, out var profile))
        {
            profile = CreateDefaultProfile(userId);
            _profiles[userId] = profile;
        }

        // Same alias rule as the admin service: "theme" and "themepreference" both target
        // ThemePreference, and the one applied later wins.
        foreach (var (field, value) in updates)
        {
            ApplyFieldToProfile(profile, field, value);
        }

        profile.UpdatedAt = DateTimeOffset.UtcNow;
        // Raised after the timestamp is set, and raised even for an empty updates dictionary.
        ProfileChanged?.Invoke(profile);
        return Task.CompletedTask;
    }

    public Task UpdateFieldAsync(string field, object? value)
    {
        // Wraps the single field in a one-entry dictionary, so it gets the same guards, lazy
        // creation and event.
        return UpdateSharedProfileAsync(new Dictionary<string, object?> { { field, value } });
    }

    public Task SyncFromServerAsync()
    {
        // Mock 实现 - 内存即数据源，仅在缺少时创建默认配置
        if (IsEnabled && _identityService.CurrentUser.IsAuthenticated)
        {
            var userId = _identityService.CurrentUser.UserId;
            // An existing profile is never replaced, so a sync does not refresh it from the
            // current user's data.
            if (!_profiles.ContainsKey(userId))
            {
                _profiles[userId] = CreateDefaultProfile(userId);
            }
        }
        return Task.CompletedTask;
    }

    public T? GetField<T>(string field, T? defaultValue = default)
    {
        if (!IsEnabled || !_identityService.CurrentUser.IsAuthenticated)
            return defaultValue;

        var userId = _identityService.CurrentUser.UserId;
        // Unlike GetSharedProfileAsync, this never creates a profile; the login sync usually has
        // already created one.
        if (!_profiles.TryGetValue(userId, out var profile))
            return defaultValue;

        object? value;
        switch (field.ToLowerInvariant())
        {
            case "avatar":
            case "avatarurl":
                value = profile.AvatarUrl;
                break;
            case "displayname":
                value = profile.DisplayName;
                break;
            case "preferredlanguage":
            case "language":
                value = profile.PreferredLanguage;
                break;
            case "themepreference":
            case "theme":
                value = profile.ThemePreference;
                break;
            case "timezone":
                value = profile.Timezone;
                break;
            default:
                // Custom lookups use the exact field spelling, because ApplyFieldToProfile stores
                // custom keys without lowercasing them.
                value = profile.CustomFields.TryGetValue(field, out var custom) ? custom : null;
                break;
        }

        // A property cleared to null reads as defaultValue, not as null.
        if (value == null) return defaultValue;
        if (value is T typed) return typed;

        try
        {
            // Convert.ChangeType handles IConvertible values: a stored "42" read as int gives 42,
            // while "abc" throws FormatException and falls back to defaultValue.
            return (T?)Convert.ChangeType(value, typeof(T));
        }
        catch
        {
            return defaultValue;
        }
    }

    private SharedProfile CreateDefaultProfile(string userId)
    {
        // Avatar and display name always come from the current user, not from userId; every caller
        // here passes the current user's id.
        var user = _identityService.CurrentUser;
        return new SharedProfile
        {
            UserId = userId,
            AvatarUrl = user.AvatarUrl,
            DisplayName = user.DisplayName,
            PreferredLanguage = "en-US",
            ThemePreference = "system",
            Timezone = "UTC",
            UpdatedAt = DateTimeOffset.UtcNow,
            Version = "1"
        };
    }

    private void ApplyFieldToProfile(SharedProfile profile, string field, object? value)
    {
        var strValue = value?.ToString();
        switch (field.ToLowerInvariant())
        {
            case "avatar":
            case "avatarurl":
                profile.AvatarUrl = strValue;
                break;
            case "displayname":
                profile.DisplayName = strValue;
                break;
            case "preferredlanguage":
            case "language":
                profile.PreferredLanguage = strValue;
                break;
            case "themepreference":
            case "theme":
                profile.ThemePreference = strValue;
                break;
            case "timezone":
                profile.Timezone = strValue;
                break;
            default:
                profile.CustomFields[field] = value;
                break;
        }
    }

    private void OnUserLoggedIn(ICurrentUser user)
    {
        // Discarding the task loses nothing, because SyncFromServerAsync completes synchronously
        // and the profile exists before this handler returns.
        _ = SyncFromServerAsync();
    }

    private void OnUserLoggedOut()
    {
        // 保留缓存以便快速恢复
    }
}
