/*
 * Keeps an in-memory table of shared profiles keyed by user ID for administration use, seeded at
 * construction with one profile per demo user. Reads return entries from the table, while update,
 * patch and delete change it and raise ProfilesChanged. It also listens to
 * MockSharedProfileService and stores each profile that service reports as changed, so edits made
 * by a signed-in user show up here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin;

namespace BrinoRex.Identity.Mock;

/// <summary>
/// Mock implementation of ISharedProfileAdminService for testing/demo.
/// Stores all profiles in memory with demo data.
/// </summary>
public class MockSharedProfileAdminService : ISharedProfileAdminService
{
    private readonly MockSharedProfileService _sharedProfileService;
    private readonly Dictionary<string, SharedProfile> _profiles = new();
    
    /// <summary>
    /// Subscribing to the injected service's ProfileChanged means a profile edited through that
    /// service replaces the entry held here.
    /// </summary>
    public MockSharedProfileAdminService(MockSharedProfileService sharedProfileService)
    {
        _sharedProfileService = sharedProfileService;
        
        // Initialize with demo data
        InitializeDemoProfiles();
        
        // Subscribe to user profile changes
        _sharedProfileService.ProfileChanged += OnProfileChanged;
    }
    
    public event Action? ProfilesChanged;
    
    public Task<List<SharedProfile>> GetAllProfilesAsync()
    {
        // A new list is built on each call, and an empty table gives an empty list.
        return Task.FromResult(_profiles.Values.ToList());
    }
    
    public Task<SharedProfile?> GetProfileAsync(string userId)
    {
        // A missing user ID leaves profile unset, so the task yields null rather than throwing.
        _profiles.TryGetValue(userId, out var profile);
        return Task.FromResult(profile);
    }
    
    public Task<SharedProfile> UpdateProfileAsync(string userId, SharedProfile profile)
    {
        // The userId argument overrides any UserId already on the passed profile, and the profile
        // replaces the stored entry whole, so fields it leaves unset are lost.
        profile.UserId = userId;
        profile.UpdatedAt = DateTimeOffset.UtcNow;
        _profiles[userId] = profile;
        
        ProfilesChanged?.Invoke();
        return Task.FromResult(profile);
    }
    
    public Task<SharedProfile> PatchProfileAsync(string userId, IDictionary<string, object?> updates)
    {
        // Patching an unknown user creates a bare profile that holds only the user ID, so a patch
        // also acts as an insert.
        if (!_profiles.TryGetValue(userId, out var profile))
        {
            profile = new SharedProfile { UserId = userId };
            _profiles[userId] = profile;
        }
        
        foreach (var (field, value) in updates)
        {
            // When two keys name the same field, such as "theme" and "ThemePreference", the one
            // applied later wins.
            ApplyFieldToProfile(profile, field, value);
        }
        
        profile.UpdatedAt = DateTimeOffset.UtcNow;
        ProfilesChanged?.Invoke();
        
        return Task.FromResult(profile);
    }
    
    public Task DeleteProfileAsync(string userId)
    {
        // ProfilesChanged fires only when an entry was actually removed, so deleting an unknown ID
        // does nothing.
        if (_profiles.Remove(userId))
        {
            ProfilesChanged?.Invoke();
        }
        return Task.CompletedTask;
    }
    
    private void InitializeDemoProfiles()
    {
        // Create profiles for demo users
        var demoUsers = DemoUsers.GetAll();
        foreach (var user in demoUsers)
        {
            // Settings are picked by demo user ID. "viewer" gets zh-CN and Asia/Shanghai, "editor"
            // gets the dark theme, and any other ID gets en-US, system and UTC. UpdatedAt is set 1
            // to 29 days back, because Random.Next excludes its upper bound.
            _profiles[user.UserId] = new SharedProfile
            {
                UserId = user.UserId,
                DisplayName = user.DisplayName,
                AvatarUrl = user.AvatarUrl, // Keep original avatar
                PreferredLanguage = user.UserId == "admin" ? "en-US" : user.UserId == "viewer" ? "zh-CN" : "en-US",
                ThemePreference = user.UserId == "editor" ? "dark" : "system",
                Timezone = user.UserId == "viewer" ? "Asia/Shanghai" : "UTC",
                UpdatedAt = DateTimeOffset.UtcNow.AddDays(-Random.Shared.Next(1, 30)),
                Version = "1"
            };
        }
    }
    
    private void OnProfileChanged(SharedProfile profile)
    {
        // The incoming instance is stored as it is, replacing any seeded or admin-edited entry for
        // that user ID.
        _profiles[profile.UserId] = profile;
        ProfilesChanged?.Invoke();
    }
    
    private static void ApplyFieldToProfile(SharedProfile profile, string field, object? value)
    {
        var strValue = value?.ToString();
        
        // Field names are matched case-insensitively and accept short aliases. Known fields store
        // the ToString text, so the value 42 becomes "42". Unknown names keep the raw value in
        // CustomFields under the field name as passed.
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
}
