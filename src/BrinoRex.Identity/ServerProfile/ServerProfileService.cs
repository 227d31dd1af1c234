/*
 * Keeps a list of server profiles and the active profile id in an IIdentityStorage under two keys,
 * and probes configured servers over HTTP. Every mutation reads the whole list from storage,
 * changes it, writes the whole list back and raises ProfilesChanged; no copy is kept in memory
 * between calls. The active id is stored apart from each profile's IsActive flag:
 * ActivateProfileAsync sets both, while DeleteProfileAsync removes the id when the active profile
 * is deleted. TestConnectionAsync and AutoDiscoverEndpointsAsync turn error statuses and
 * exceptions into result objects instead of throwing.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace BrinoRex.Identity.ServerProfile;

/// <summary>
/// Default implementation of <see cref="IServerProfileService"/> backed by
/// <see cref="IIdentityStorage"/>. All data is stored under
/// <c>brinorex_server_profiles</c> and <c>brinorex_active_profile_id</c> keys.
/// </summary>
public class ServerProfileService : IServerProfileService
{
    /// <summary>
    /// Storage key for the full profile list, read and rewritten as one value.
    /// </summary>
    private const string ProfilesKey = "brinorex_server_profiles";
    /// <summary>
    /// Storage key for the active profile's id, kept separate from the list.
    /// </summary>
    private const string ActiveProfileKey = "brinorex_active_profile_id";

    private readonly IIdentityStorage _storage;
    private readonly HttpClient _httpClient;

    /// <inheritdoc />
    public event Action? ProfilesChanged;

    /// <summary>
    /// Initialises a new instance of <see cref="ServerProfileService"/>.
    /// </summary>
    /// <param name="storage">The identity storage provider.</param>
    /// <param name="httpClient">The HTTP client used for connection tests and auto-discovery.</param>
    public ServerProfileService(IIdentityStorage storage, HttpClient httpClient)
    {
        _storage = storage;
        _httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<BrinoRex.Identity.ServerProfile.ServerProfile>> GetAllProfilesAsync()
    {
        var profiles = await _storage.GetAsync<List<BrinoRex.Identity.ServerProfile.ServerProfile>>(ProfilesKey);
        // A missing key yields an empty read-only list, so callers never get null.
        return profiles?.AsReadOnly() ?? new List<BrinoRex.Identity.ServerProfile.ServerProfile>().AsReadOnly();
    }

    /// <inheritdoc />
    public async Task<BrinoRex.Identity.ServerProfile.ServerProfile?> GetProfileAsync(string profileId)
    {
        var profiles = await _storage.GetAsync<List<BrinoRex.Identity.ServerProfile.ServerProfile>>(ProfilesKey);
        // Matches Id exactly; if two profiles share an id, the first wins.
        return profiles?.FirstOrDefault(p => p.Id == profileId);
    }

    /// <inheritdoc />
    public async Task<BrinoRex.Identity.ServerProfile.ServerProfile?> GetActiveProfileAsync()
    {
        var activeId = await _storage.GetAsync<string>(ActiveProfileKey);
        // A missing or empty active id gives null; an id whose profile is gone also gives null
        // through GetProfileAsync.
        if (string.IsNullOrEmpty(activeId))
        {
            return null;
        }

        return await GetProfileAsync(activeId);
    }

    /// <inheritdoc />
    public async Task<BrinoRex.Identity.ServerProfile.ServerProfile> AddProfileAsync(BrinoRex.Identity.ServerProfile.ServerProfile profile)
    {
        var profiles = await _storage.GetAsync<List<BrinoRex.Identity.ServerProfile.ServerProfile>>(ProfilesKey)
                       ?? new List<BrinoRex.Identity.ServerProfile.ServerProfile>();

        // An id is generated only when blank, in "N" format (32 hex digits, no hyphens); a
        // supplied id is kept even if the list already has it.
        if (string.IsNullOrEmpty(profile.Id))
        {
            profile.Id = Guid.NewGuid().ToString("N");
        }

        // CreatedAt is overwritten on every add, whatever the caller set.
        profile.CreatedAt = DateTime.UtcNow;
        profiles.Add(profile);
        await _storage.SetAsync(ProfilesKey, profiles);

        ProfilesChanged?.Invoke();

        return profile;
    }

    /// <inheritdoc />
    public async Task UpdateProfileAsync(BrinoRex.Identity.ServerProfile.ServerProfile profile)
    {
        var profiles = await _storage.GetAsync<List<BrinoRex.Identity.ServerProfile.ServerProfile>>(ProfilesKey)
                       ?? new List<BrinoRex.Identity.ServerProfile.ServerProfile>();

        // An unknown id throws before anything is written, so storage and subscribers see no
        // change.
        var index = profiles.FindIndex(p => p.Id == profile.Id);
        if (index < 0)
        {
            throw new KeyNotFoundException($"Profile '{profile.Id}' not found.");
        }

        // The stored profile is replaced as a whole object, so fields the caller leaves unset are
        // lost.
        profiles[index] = profile;
        await _storage.SetAsync(ProfilesKey, profiles);

        ProfilesChanged?.Invoke();
    }

    /// <inheritdoc />
    public async Task DeleteProfileAsync(string profileId)
    {
        var profiles = await _storage.GetAsync<List<BrinoRex.Identity.ServerProfile.ServerProfile>>(ProfilesKey)
                       ?? new List<BrinoRex.Identity.ServerProfile.ServerProfile>();

        // Read before removal so the comparison below uses the id as it was before deletion.
        var activeId = await _storage.GetAsync<string>(ActiveProfileKey);

        // Removes every profile with that id; an absent id still rewrites the list and raises the
        // event.
        profiles.RemoveAll(p => p.Id == profileId);
        await _storage.SetAsync(ProfilesKey, profiles);

        if (activeId == profileId)
        {
            await _storage.RemoveAsync(ActiveProfileKey);
        }

        ProfilesChanged?.Invoke();
    }

    /// <inheritdoc />
    public async Task ActivateProfileAsync(string? profileId)
    {
        var profiles = await _storage.GetAsync<List<BrinoRex.Identity.ServerProfile.ServerProfile>>(ProfilesKey)
                       ?? new List<BrinoRex.Identity.ServerProfile.ServerProfile>();

        // Null deactivates everything: all flags go false and the active id is removed.
        if (profileId == null)
        {
            foreach (var p in profiles)
            {
                p.IsActive = false;
            }

            await _storage.SetAsync(ProfilesKey, profiles);
            await _storage.RemoveAsync(ActiveProfileKey);
        }
        else
        {
            // Existence is checked before any flag changes, so an unknown id throws without
            // writing.
            var exists = profiles.Any(p => p.Id == profileId);
            if (!exists)
            {
                throw new KeyNotFoundException($"Profile '{profileId}' not found.");
            }

            foreach (var p in profiles)
            {
                // Sets IsActive true only for the matching id and false for every other profile.
                p.IsActive = p.Id == profileId;
            }

            await _storage.SetAsync(ProfilesKey, profiles);
            await _storage.SetAsync(ActiveProfileKey, profileId);
        }

        ProfilesChanged?.Invoke();
    }

    /// <inheritdoc />
    public async Task<ProfileConnectionResult> TestConnectionAsync(BrinoRex.Identity.ServerProfile.ServerProfile profile)
    {
        var result = new ProfileConnectionResult();

        // Test Auth Server
        try
        {
            // Trailing slashes are trimmed so appending the path does not give a double slash; a
            // null AuthServer or Url throws inside the try and is recorded as an error.
            var authUrl = profile.AuthServer.Url.TrimEnd('/');
            // Requests the OpenID Connect discovery document; any success status counts as
            // connected and the body is not read.
            var authResponse = await _httpClient.GetAsync($"{authUrl}/.well-known/openid-configuration");
            result.AuthStatus = authResponse.IsSuccessStatusCode ? ConnectionStatus.Connected : ConnectionStatus.Error;
            if (!authResponse.IsSuccessStatusCode)
            {
                // A non-success response records its numeric status, e.g. "HTTP 404".
                result.AuthError = $"HTTP {(int)authResponse.StatusCode}";
            }
        }
        catch (Exception ex)
        {
            // Network failures and invalid URLs end here, marking the auth server as Error with
            // the exception message.
            result.AuthStatus = ConnectionStatus.Error;
            result.AuthError = ex.Message;
        }

        // Test Profile Server if configured
        var profileServerUrl = profile.ProfileServer?.Url;
        // The profile server is probed only when a URL is set, otherwise it is Unknown with no
        // request; each probe is independent, so one failing does not skip the others.
        if (!string.IsNullOrEmpty(profileServerUrl))
        {
            try
            {
                var url = profileServerUrl.TrimEnd('/');
                // Probes a /health path under the configured URL; only the status code is used.
                var response = await _httpClient.GetAsync($"{url}/health");
                result.ProfileStatus = response.IsSuccessStatusCode ? ConnectionStatus.Connected : ConnectionStatus.Error;
                if (!response.IsSuccessStatusCode)
                {
                    result.ProfileError = $"HTTP {(int)response.StatusCode}";
                }
            }
            catch (Exception ex)
            {
                result.ProfileStatus = ConnectionStatus.Error;
                result.ProfileError = ex.Message;
            }
        }
        else
        {
            result.ProfileStatus = ConnectionStatus.Unknown;
        }

        // Test Data Server if configured
        var dataServerUrl = profile.DataServer?.Url;
        // Same probe as the profile server: a /health request when a URL is set, otherwise
        // Unknown.
        if (!string.IsNullOrEmpty(dataServerUrl))
        {
            try
            {
                var url = dataServerUrl.TrimEnd('/');
                var response = await _httpClient.GetAsync($"{url}/health");
                result.DataStatus = response.IsSuccessStatusCode ? ConnectionStatus.Connected : ConnectionStatus.Error;
                if (!response.IsSuccessStatusCode)
                {
                    result.DataError = $"HTTP {(int)response.StatusCode}";
                }
            }
            catch (Exception ex)
            {
                result.DataStatus = ConnectionStatus.Error;
                result.DataError = ex.Message;
            }
        }
        else
        {
            result.DataStatus = ConnectionStatus.Unknown;
        }

        return result;
    }

    /// <inheritdoc />
    public async Task<AutoDiscoveryResult> AutoDiscoverEndpointsAsync(string authServerUrl)
    {
        try
        {
            var baseUrl = authServerUrl.TrimEnd('/');

            // Verify the auth server is reachable
            var response = await _httpClient.GetAsync($"{baseUrl}/.well-known/openid-configuration");
            // Discovery only checks that the discovery document answers with success; its contents
            // are not read.
            if (!response.IsSuccessStatusCode)
            {
                return new AutoDiscoveryResult
                {
                    Success = false,
                    Error = $"Auth server returned HTTP {(int)response.StatusCode}",
                };
            }

            // Profile and data endpoints live on the same origin as the auth server
            var uri = new Uri(baseUrl);

            var serverUrl = uri.IsDefaultPort
                ? $"{uri.Scheme}://{uri.Host}"
                : $"{uri.Scheme}://{uri.Host}:{uri.Port}";

            // Both endpoints are fixed paths appended to that origin.
            return new AutoDiscoveryResult
            {
                Success = true,
                ProfileServerUrl = serverUrl + "/api/profile",
                DataServerUrl = serverUrl + "/api/data",
            };
        }
        catch (Exception ex)
        {
            // An unreachable host or malformed URL yields Success false with the exception message
            // rather than an exception.
            return new AutoDiscoveryResult
            {
                Success = false,
                Error = ex.Message,
            };
        }
    }
}
