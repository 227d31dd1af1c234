/*
 * Keeps the signed-in local user's shared profile in identity storage under a fixed prefix plus
 * the user id, and caches the last loaded profile in memory. Reads go through
 * GetSharedProfileAsync, which reloads whenever the cached profile belongs to another user. When
 * nothing is stored, it builds a fresh profile from the current user. Updates map known field
 * names case-insensitively onto properties, put the rest in CustomFields, save, then raise
 * ProfileChanged. GetField reads only the cache, so it gives the default until a load has
 * happened.
 */
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Local;

/// <summary>
/// Shared profile of the signed-in local user, kept in the local <see cref="IIdentityStorage"/>.
/// </summary>
public class LocalSharedProfileService : ISharedProfileService
{
    private const string KeyPrefix = "local_shared_profile:";
    private readonly LocalCurrentUser _currentUser;
    private readonly IIdentityStorage _storage;
    private SharedProfile? _profile;

    public LocalSharedProfileService(LocalCurrentUser currentUser, IIdentityStorage storage)
    {
        _currentUser = currentUser;
        _storage = storage;
    }

    /// <summary>Enabled while a local user is signed in.</summary>
    public bool IsEnabled => _currentUser.IsAuthenticated;

    public event Action<SharedProfile>? ProfileChanged;

    public async Task<SharedProfile?> GetSharedProfileAsync()
    {
        if (!IsEnabled)
            return null;
        if (_profile?.UserId == _currentUser.UserId)
            return _profile;

        // A profile built here is only cached; storage gets it on the first update.
        _profile = await _storage.GetAsync<SharedProfile>(KeyPrefix + _currentUser.UserId)
            ?? new SharedProfile
            {
                UserId = _currentUser.UserId!,
                DisplayName = _currentUser.DisplayName,
                AvatarUrl = _currentUser.AvatarUrl,
                UpdatedAt = DateTimeOffset.UtcNow
            };
        return _profile;
    }

    public async Task UpdateSharedProfileAsync(IDictionary<string, object?> updates)
    {
        var profile = await GetSharedProfileAsync();
        // With no signed-in user the update is dropped, and nothing is saved or raised.
        if (profile == null)
            return;

        foreach (var (field, value) in updates)
        {
            // For example, "ThemePreference" and "themePreference" both lower to "themepreference"
            // and set the property, while "nickname" goes to CustomFields as written.
            switch (field.ToLowerInvariant())
            {
                case "displayname": profile.DisplayName = value?.ToString(); break;
                case "avatarurl": profile.AvatarUrl = value?.ToString(); break;
                case "preferredlanguage": profile.PreferredLanguage = value?.ToString(); break;
                case "themepreference": profile.ThemePreference = value?.ToString(); break;
                case "timezone": profile.Timezone = value?.ToString(); break;
                default: profile.CustomFields[field] = value; break;
            }
        }

        // Stamped once per batch, after all fields are applied and before saving.
        profile.UpdatedAt = DateTimeOffset.UtcNow;
        await _storage.SetAsync(KeyPrefix + profile.UserId, profile);
        ProfileChanged?.Invoke(profile);
    }

    public Task UpdateFieldAsync(string field, object? value)
        => UpdateSharedProfileAsync(new Dictionary<string, object?> { [field] = value });

    /// <summary>There is no server: reloads the profile from local storage.</summary>
    public async Task SyncFromServerAsync()
    {
        // Clearing the cache forces a storage read even for the same user; the event fires whether
        // or not anything changed.
        _profile = null;
        var profile = await GetSharedProfileAsync();
        if (profile != null)
            ProfileChanged?.Invoke(profile);
    }

    public T? GetField<T>(string field, T? defaultValue = default)
    {
        var profile = _profile;
        // A cache left over from another user counts as no profile.
        if (profile == null || profile.UserId != _currentUser.UserId)
            return defaultValue;

        object? value = field.ToLowerInvariant() switch
        {
            "displayname" => profile.DisplayName,
            "avatarurl" => profile.AvatarUrl,
            "preferredlanguage" => profile.PreferredLanguage,
            "themepreference" => profile.ThemePreference,
            "timezone" => profile.Timezone,
            _ => profile.CustomFields.TryGetValue(field, out var custom) ? custom : null
        };
        // Only an exact type match is returned; null or another type, such as a string asked for
        // as int, gives defaultValue.
        return value is T typed ? typed : defaultValue;
    }
}
