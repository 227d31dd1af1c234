namespace BrinoRex.Identity.Preferences;

using System;
using System.Threading.Tasks;

/// <summary>
/// Service for managing user preferences within a specific user context.
/// Uses the pre-authentication StorageName to isolate preferences per user.
/// </summary>
public interface IUserPreferencesService
{
    /// <summary>
    /// Gets whether the service is enabled (pre-authentication completed).
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Gets the current scope path (usually "/").
    /// </summary>
    string CurrentScopePath { get; }

    /// <summary>
    /// Gets resolved preferences for the current user.
    /// Falls back to app preferences when user preferences are not found.
    /// </summary>
    /// <param name="scopePath">Scope path (optional, uses current scope if null).</param>
    /// <returns>Resolved preferences.</returns>
    Task<ResolvedPreferences> GetPreferencesAsync(string? scopePath = null);

    /// <summary>
    /// Gets raw user preferences without fallback.
    /// </summary>
    /// <param name="scopePath">Scope path.</param>
    /// <returns>User preferences, or null if not found.</returns>
    Task<UserPreferences?> GetRawPreferencesAsync(string scopePath);

    /// <summary>
    /// Updates user preferences.
    /// </summary>
    /// <param name="update">Preference update containing menu placement and theme settings.</param>
    /// <param name="scopePath">Scope path (optional, uses current scope if null).</param>
    Task UpdatePreferencesAsync(PreferencesUpdate update, string? scopePath = null);

    /// <summary>
    /// Clears user preferences for the specified scope.
    /// </summary>
    /// <param name="scopePath">Scope path.</param>
    Task ClearPreferencesAsync(string scopePath);

    /// <summary>
    /// Gets a specific preference value.
    /// </summary>
    /// <typeparam name="T">Type of the field value.</typeparam>
    /// <param name="field">Field name.</param>
    /// <param name="defaultValue">Default value if not found.</param>
    /// <returns>Field value or default.</returns>
    T GetField<T>(string field, T defaultValue = default!);

    /// <summary>
    /// Updates a specific preference value.
    /// </summary>
    /// <param name="field">Field name.</param>
    /// <param name="value">New value.</param>
    Task UpdateFieldAsync(string field, object? value);

    /// <summary>
    /// Event raised when preferences change.
    /// </summary>
    event Action<ResolvedPreferences>? PreferencesChanged;
}
