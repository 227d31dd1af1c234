namespace BrinoRex.Identity;

/// <summary>
/// The signed-in user's preferences, kept locally and synced with the profile API.
/// </summary>
public interface IUserPreferencesSync
{
    /// <summary>
    /// Gets the local value of <paramref name="key"/>; null when it is not set.
    /// </summary>
    Task<string?> GetPreferenceAsync(string key);

    /// <summary>
    /// Sets <paramref name="key"/> locally; it reaches the server on the next <see cref="SyncAsync"/>.
    /// </summary>
    Task SetPreferenceAsync(string key, string value);

    /// <summary>
    /// Sends local changes to the server and applies the server's changes locally.
    /// </summary>
    Task<SyncResult> SyncAsync();
}
