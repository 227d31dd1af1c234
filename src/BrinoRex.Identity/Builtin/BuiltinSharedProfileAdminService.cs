/*
 * Keeps an in-memory table of every user's shared profile for admin screens, seeded once from the
 * configured users and then kept in step with changes reported by the per-user shared profile
 * service. Each mutation, whether a replace, patch, successful delete or mirrored change, raises
 * the argument-less ProfilesChanged so listeners re-read through GetAllProfilesAsync. Edits made
 * here stay in this class's own dictionary; only the shared service's changes flow in. All methods
 * finish synchronously and return completed tasks.
 */
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin;

namespace BrinoRex.Identity.Builtin;

/// <summary>
/// 内置共享配置管理服务 - 管理介面 Mock 实现
/// </summary>
public class BuiltinSharedProfileAdminService : ISharedProfileAdminService
{
    private readonly BuiltinSharedProfileService _sharedProfileService;
    private readonly BuiltinIdentityOptions _options;
    /// <summary>
    /// Uses default ordinal, case-sensitive keys, so "Admin" and "admin" would be separate entries.
    /// </summary>
    private readonly Dictionary<string, SharedProfile> _profiles = new();

    public event Action? ProfilesChanged;

    public BuiltinSharedProfileAdminService(
        BuiltinSharedProfileService sharedProfileService,
        BuiltinIdentityOptions options)
    {
        _sharedProfileService = sharedProfileService;
        _options = options;
        // Seeding runs before the subscription, so a later mirrored profile overwrites the seeded
        // entry for the same user id.
        InitializeDemoProfiles();

        _sharedProfileService.ProfileChanged += OnProfileChanged;
    }

    public Task<List<SharedProfile>> GetAllProfilesAsync()
    {
        // ToList copies the values into a new list, so callers can enumerate it while the
        // dictionary changes.
        return Task.FromResult(_profiles.Values.ToList());
    }

    public Task<SharedProfile?> GetProfileAsync(string userId)
    {
        // A missing key leaves profile null, which becomes the result.
        _profiles.TryGetValue(userId, out var profile);
        return Task.FromResult(profile);
    }

    public Task<SharedProfile> UpdateProfileAsync(string userId, SharedProfile profile)
    {
        // The userId argument overrides any UserId already on the incoming profile, so the stored
        // key and the profile always agree.
        profile.UserId = userId;
        profile.UpdatedAt = DateTimeOffset.UtcNow;
        // Insert or overwrite with no existence check, so this acts as an upsert.
        _profiles[userId] = profile;
        ProfilesChanged?.Invoke();
        return Task.FromResult(profile);
    }

    public Task<SharedProfile> PatchProfileAsync(string userId, IDictionary<string, object?> updates)
    {
        if (!_profiles.TryGetValue(userId, out var profile))
        {
            // Unlike seeded profiles, a profile created by a patch has only UserId set.
            profile = new SharedProfile { UserId = userId };
            _profiles[userId] = profile;
        }

        // If two keys alias one property, such as "theme" and "ThemePreference", both are applied
        // and the one enumerated later wins.
        foreach (var (field, value) in updates)
        {
            ApplyFieldToProfile(profile, field, value);
        }

        // The timestamp and event happen even when updates is empty.
        profile.UpdatedAt = DateTimeOffset.UtcNow;
        ProfilesChanged?.Invoke();
        return Task.FromResult(profile);
    }

    public Task DeleteProfileAsync(string userId)
    {
        // Unknown ids are a silent no-op with no event.
        if (_profiles.Remove(userId))
        {
            ProfilesChanged?.Invoke();
        }
        return Task.CompletedTask;
    }

    private void InitializeDemoProfiles()
    {
        foreach (var user in _options.Users)
        {
            // Example: "admin" gets en-US/system/UTC, "viewer" gets zh-CN/system/Asia/Shanghai,
            // "editor" gets en-US/dark/UTC, and anyone else gets en-US/system/UTC. UpdatedAt is 1
            // to 29 days back, because Next's upper bound is exclusive.
            _profiles[user.UserId] = new SharedProfile
            {
                UserId = user.UserId,
                DisplayName = user.DisplayName,
                AvatarUrl = user.AvatarUrl,
                PreferredLanguage = user.UserId == "admin" ? "en-US" :
                                   user.UserId == "viewer" ? "zh-CN" : "en-US",
                ThemePreference = user.UserId == "editor" ? "dark" : "system",
                Timezone = user.UserId == "viewer" ? "Asia/Shanghai" : "UTC",
                UpdatedAt = DateTimeOffset.UtcNow.AddDays(-Random.Shared.Next(1, 30)),
                Version = "1"
            };
        }
    }

    private void OnProfileChanged(SharedProfile profile)
    {
        _profiles[profile.UserId] = profile;
        ProfilesChanged?.Invoke();
    }

    private static void ApplyFieldToProfile(SharedProfile profile, string field, object? value)
    {
        // Known fields store value.ToString(), so true becomes "True" and null clears the
        // property; custom fields keep the raw object under the original spelling.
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
}
