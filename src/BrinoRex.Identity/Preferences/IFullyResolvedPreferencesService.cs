namespace BrinoRex.Identity.Preferences;

using System;
using System.Threading.Tasks;

/// <summary>
/// Service for retrieving fully resolved preferences.
/// Fully resolved preferences combine app-level preferences with user-specific preferences.
/// </summary>
public interface IFullyResolvedPreferencesService
{
    /// <summary>
    /// Gets fully resolved preferences for the current context.
    /// Combines app preferences with user preferences, falling back to defaults.
    /// </summary>
    /// <param name="scopePath">Optional scope path for user preferences.</param>
    /// <returns>Fully resolved preferences.</returns>
    Task<ResolvedPreferences> GetFullyResolvedPreferencesAsync(string? scopePath = null);

    /// <summary>
    /// Event raised when fully resolved preferences change.
    /// </summary>
    event Action<ResolvedPreferences>? PreferencesChanged;
}
