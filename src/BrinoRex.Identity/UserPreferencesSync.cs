/*
 * Stores the current user's preferences as one dictionary under a per-user storage key, each value
 * stamped with its write time, and reconciles that dictionary with the server. Get and Set work
 * only locally and need just a user ID; SyncAsync also requires authentication, reads both sides,
 * pushes the entries local wins, then saves the entries the server wins. HTTP failures come back
 * as an unsuccessful SyncResult carrying the message instead of being thrown.
 */
using System.Net.Http.Json;
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity;

/// <summary>
/// Keeps the signed-in user's preferences in the local <see cref="IIdentityStorage"/>, each with the time it was
/// written, and syncs them with <c>GET</c>/<c>PUT {Preferences.ApiEndpoint}/users/{userId}/preferences</c>.
/// A preference changed on both sides is settled by the configured <see cref="ConflictResolution"/>
/// (<see cref="SharedProfileOptions.ConflictResolution"/>).
/// </summary>
public class UserPreferencesSync : IUserPreferencesSync
{
    private const string KeyPrefix = "user_preferences:";
    private readonly IdentityOptions _options;
    private readonly ICurrentUser _currentUser;
    private readonly IIdentityStorage _storage;
    private readonly HttpClient _httpClient;

    public UserPreferencesSync(
        IdentityOptions options,
        ICurrentUser currentUser,
        IIdentityStorage storage,
        HttpClient httpClient)
    {
        _options = options;
        _currentUser = currentUser;
        _storage = storage;
        _httpClient = httpClient;
    }

    public async Task<string?> GetPreferenceAsync(string key)
    {
        if (_currentUser.UserId == null)
            return null;
        var local = await LoadAsync(_currentUser.UserId);
        return local.TryGetValue(key, out var entry) ? entry.Value : null;
    }

    public async Task SetPreferenceAsync(string key, string value)
    {
        if (_currentUser.UserId == null)
            return;
        var local = await LoadAsync(_currentUser.UserId);
        // The whole dictionary is rewritten with this entry stamped now, which lets it beat an
        // older server entry under LastWriteWins.
        local[key] = new SyncedPreference { Value = value, UpdatedAt = DateTimeOffset.UtcNow };
        await _storage.SetAsync(KeyPrefix + _currentUser.UserId, local);
    }

    public async Task<SyncResult> SyncAsync()
    {
        if (!_currentUser.IsAuthenticated || _currentUser.UserId == null)
            return new SyncResult { ErrorMessage = "No user is signed in." };

        var userId = _currentUser.UserId;
        // With no Preferences section the URL is a relative "/users/..." path.
        var url = $"{_options.Preferences?.ApiEndpoint.TrimEnd('/')}/users/{Uri.EscapeDataString(userId)}/preferences";
        var resolution = (_options.SharedProfile ?? new SharedProfileOptions()).ConflictResolution;
        try
        {
            var local = await LoadAsync(userId);
            var server = await _httpClient.GetFromJsonAsync<Dictionary<string, SyncedPreference>>(url) ?? new();

            // Local entries go up when the server lacks the key or local wins, e.g. local 10:05
            // against server 10:00 under LastWriteWins.
            var toServer = local
                .Where(l => !server.TryGetValue(l.Key, out var s) || LocalWins(l.Value, s, resolution))
                .ToDictionary(l => l.Key, l => l.Value);
            // Server entries come down when absent locally, or when local does not win and the
            // times differ; equal times count as in step, so no key is both sent and received.
            var fromServer = server
                .Where(s => !local.TryGetValue(s.Key, out var l) || (!LocalWins(l, s.Value, resolution) && l.UpdatedAt != s.Value.UpdatedAt))
                .ToList();

            if (toServer.Count > 0)
            {
                // The push carries only the winning entries with their local timestamps, and runs
                // before the local write, so a failed push leaves local storage unchanged.
                using var response = await _httpClient.PutAsJsonAsync(url, toServer);
                response.EnsureSuccessStatusCode();
            }
            if (fromServer.Count > 0)
            {
                foreach (var (key, entry) in fromServer)
                    local[key] = entry;
                // Pulled entries keep the server's timestamps, so the next sync sees equal times
                // and skips them.
                await _storage.SetAsync(KeyPrefix + userId, local);
            }

            return new SyncResult
            {
                Success = true,
                ItemsSyncedToServer = toServer.Count,
                ItemsSyncedFromServer = fromServer.Count
            };
        }
        catch (HttpRequestException ex)
        {
            return new SyncResult { ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Ties go to the server, and any resolution other than LastWriteWins lets the server win every
    /// conflict.
    /// </summary>
    private static bool LocalWins(SyncedPreference local, SyncedPreference server, ConflictResolution resolution) =>
        resolution == ConflictResolution.LastWriteWins && local.UpdatedAt > server.UpdatedAt;

    /// <summary>
    /// A user with nothing stored gets an empty dictionary, persisted only once something is set or
    /// pulled.
    /// </summary>
    private async Task<Dictionary<string, SyncedPreference>> LoadAsync(string userId) =>
        await _storage.GetAsync<Dictionary<string, SyncedPreference>>(KeyPrefix + userId) ?? new();
}

/// <summary>
/// A preference value and the time it was written.
/// </summary>
internal sealed class SyncedPreference
{
    public string Value { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
}
