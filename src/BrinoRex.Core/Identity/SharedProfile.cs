/*
 * Defines the profile a user shares across applications and the contract for reading it, patching
 * it field by field or as a set, reloading it, reading one field typed, and hearing of changes.
 */
namespace BrinoRex.Core.Identity;

/// <summary>
/// Profile data a user shares across applications.
/// </summary>
public class SharedProfile
{
    public string UserId { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
    public string? PreferredLanguage { get; set; }
    public string? ThemePreference { get; set; }
    public string? Timezone { get; set; }
    /// <summary>
    /// Holds fields that have no named property; LocalSharedProfileService puts every unrecognised
    /// field name here, keeping the caller's casing.
    /// </summary>
    public Dictionary<string, object?> CustomFields { get; set; } = new();
    public DateTimeOffset UpdatedAt { get; set; }
    public string? Version { get; set; }
}

/// <summary>
/// The shared profile of the current user.
/// </summary>
public interface ISharedProfileService
{
    bool IsEnabled { get; }

    event Action<SharedProfile>? ProfileChanged;

    Task<SharedProfile?> GetSharedProfileAsync();
    Task UpdateSharedProfileAsync(IDictionary<string, object?> updates);
    Task UpdateFieldAsync(string field, object? value);
    Task SyncFromServerAsync();
    T? GetField<T>(string field, T? defaultValue = default);
}
