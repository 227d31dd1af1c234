namespace BrinoRex.Identity.Preferences;

using System;
using System.Threading.Tasks;

/// <summary>
/// App-level preferences service.
/// Fields: ThemePreference, PreferredLanguage.
/// </summary>
public interface IAppPreferencesService
{
    /// <summary>
    /// Gets resolved app preferences, optionally from a scope path.
    /// </summary>
    /// <param name="scopePath">Optional scope path to retrieve preferences for.</param>
    /// <returns>Resolved app preferences.</returns>
    Task<ResolvedPreferences> GetAppPreferencesAsync(string? scopePath = null);

    /// <summary>
    /// Updates app preferences using a <see cref="PreferencesUpdate"/> wrapper.
    /// </summary>
    /// <param name="update">Preference update wrapper.</param>
    /// <param name="scopePath">Optional scope path to save preferences to.</param>
    Task UpdateAppPreferencesAsync(PreferencesUpdate update, string? scopePath = null);

    /// <summary>
    /// Gets a specific app preference value.
    /// </summary>
    /// <typeparam name="T">Type of the field value.</typeparam>
    /// <param name="field">Field name.</param>
    /// <param name="defaultValue">Default value if not found.</param>
    /// <returns>Field value or default.</returns>
    T GetAppField<T>(string field, T defaultValue);

    /// <summary>
    /// Updates a specific app preference value.
    /// </summary>
    /// <param name="field">Field name.</param>
    /// <param name="value">New value.</param>
    Task UpdateAppFieldAsync(string field, object? value);

    /// <summary>
    /// Event raised when app preferences change.
    /// </summary>
    event Action? AppPreferencesChanged;
}
