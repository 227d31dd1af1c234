/*
 * Holds one shared profile per user ID in memory and works on the profile of whoever
 * MockIdentityService has signed in. When the feature is off or no user is authenticated, reads
 * return null or the caller's default and writes do nothing. Otherwise a missing profile is
 * created from the current user's name and avatar, with en-US, system theme and UTC as defaults.
 * Writes raise ProfileChanged with the edited profile, and MockSharedProfileAdminService copies it
 * into its own table.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Mock;

/// <summary>
/// Mock implementation of shared profile service for testing.
/// Simulates cross-app profile synchronization without needing a real OIDC provider.
/// </summary>
public class MockSharedProfileService : ISharedProfileService
{
    private readonly MockIdentityOptions _options;
    private readonly MockIdentityService _identityService;
    private readonly Dictionary<string, SharedProfile> _profiles = new();
    
    public MockSharedProfileService(MockIdentityOptions options, MockIdentityService identityService)
    {
        _options = options;
        _identityService = identityService;
        
        // Subscribe to auth changes
        _identityService.UserLoggedIn += OnUserLoggedIn;
        // The logout handler does nothing, so stored profiles survive logout and are reused when
        // the same user ID signs in again.
        _identityService.UserLoggedOut += OnUserLoggedOut;
    }
    
    public bool IsEnabled => _options.EnableSharedProfile;
    
    public event Action<SharedProfile>? ProfileChanged;

    public Task<SharedProfile?> GetSharedProfileAsync()
    {
        if (!IsEnabled || !_identityService.CurrentUser.IsAuthenticated)
            return Task.FromResult<SharedProfile?>(null);
        
        var userId = _identityService.CurrentUser.UserId!;
        
        if (_profiles.TryGetValue(userId, out var profile))
            return Task.FromResult<SharedProfile?>(profile);

        // Create default profile from current user
        var defaultProfile = CreateDefaultProfile(userId);
        // The default profile is cached, so later reads and updates work on this same entry.
        _profiles[userId] = defaultProfile;
        
        return Task.FromResult<SharedProfile?>(defaultProfile);
    }

    public Task UpdateSharedProfileAsync(IDictionary<string, object?> updates)
    {
        if (!IsEnabled || !_identityService.CurrentUser.IsAuthenticated)
            return Task.CompletedTask;
        
        var userId = _identityService.CurrentUser.UserId!;
        
        // An update made before any read first creates the default profile, so the changes land on
        // top of the current user's name and avatar.
        if (!_profiles.TryGetValue(userId, out var profile))
        {
            profile = CreateDefaultProfile(userId);
            _profiles[userId] = profile;
        }

        foreach (var (field, value) in updates)
        {
            ApplyFieldToProfile(profile, field, value);
        }

        profile.UpdatedAt = DateTimeOffset.UtcNow;
        // ProfileChanged is raised even when updates is empty, because UpdatedAt is still
        // refreshed.
        ProfileChanged?.Invoke(profile);
        
        return Task.CompletedTask;
    }

    public Task UpdateFieldAsync(string field, object? value)
    {
        // Wraps the single field in a one-entry dictionary, so it follows the same checks, mapping
        // and event as a batch update.
        return UpdateSharedProfileAsync(new Dictionary<string, object?> { { field, value } });
    }

    /// <summary>
    /// Only fills in a missing profile and leaves an existing one untouched.
    /// </summary>
    public Task SyncFromServerAsync()
    {
        // Mock doesn't have server sync - local state is source of truth
        if (IsEnabled && _identityService.CurrentUser.IsAuthenticated)
        {
            var userId = _identityService.CurrentUser.UserId!;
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
            
        var userId = _identityService.CurrentUser.UserId!;
        if (!_profiles.TryGetValue(userId, out var profile))
            return defaultValue;

        // Known names are matched case-insensitively. CustomFields is searched with the field name
        // as passed, which is the same key ApplyFieldToProfile uses when storing it.
        var value = field.ToLowerInvariant() switch
        {
            "avatar" or "avatarurl" => (object?)profile.AvatarUrl,
            "displayname" => profile.DisplayName,
            "preferredlanguage" or "language" => profile.PreferredLanguage,
            "themepreference" or "theme" => profile.ThemePreference,
            "timezone" => profile.Timezone,
            _ => profile.CustomFields.TryGetValue(field, out var custom) ? custom : null
        };

        if (value == null) return defaultValue;
        // A value that already has type T is returned directly; otherwise Convert.ChangeType is
        // tried. For example, the stored text "42" read as int gives 42, while "abc" read as int
        // fails and returns defaultValue.
        if (value is T typed) return typed;
        
        try { return (T)Convert.ChangeType(value, typeof(T)); }
        catch { return defaultValue; }
    }
    
    private SharedProfile CreateDefaultProfile(string userId)
    {
        // The name and avatar are taken from the signed-in user when the profile is created, and
        // later changes to that user are not copied in.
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
        
        // Uses the same mapping as the admin service. Aliases match case-insensitively, known
        // fields store ToString text, and other names go into CustomFields with the raw value.
        switch (field.ToLowerInvariant())
        {
            case "avatar" or "avatarurl":
                profile.AvatarUrl = strValue;
                break;
            case "displayname":
                profile.DisplayName = strValue;
                break;
            case "preferredlanguage" or "language":
                profile.PreferredLanguage = strValue;
                break;
            case "themepreference" or "theme":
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
        // SyncFromServerAsync has no awaits and runs to completion here, so the profile exists
        // before the login event handler returns.
        _ = SyncFromServerAsync();
    }
    
    private void OnUserLoggedOut()
    {
    }
}
