/*
 * Talks to the shared-profile server through the injected HttpClient. It builds each URL from the
 * configured ApiEndpoint, with the trailing slash removed and the user ID escaped as a single
 * segment. Reads return null for a missing profile. Update and patch go through ChangedAsync,
 * which checks the status, reads the profile the server sends back and only then raises
 * ProfilesChanged, so listeners hear only of changes the server accepted. Delete also raises the
 * event, except when the server answers 404.
 */
using System.Net;
using System.Net.Http.Json;
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Admin;

/// <summary>
/// Manages all users' shared profiles on the shared-profile server at <see cref="SharedProfileOptions.ApiEndpoint"/>:
/// <c>GET {endpoint}</c> lists them, <c>GET</c>/<c>PUT</c>/<c>PATCH</c>/<c>DELETE {endpoint}/{userId}</c> handle one.
/// </summary>
public class SharedProfileAdminService : ISharedProfileAdminService
{
    private readonly IdentityOptions _options;
    private readonly HttpClient _httpClient;

    public SharedProfileAdminService(IdentityOptions options, HttpClient httpClient)
    {
        _options = options;
        _httpClient = httpClient;
    }

    /// <summary>
    /// Raised synchronously on the caller's thread after a successful update, patch or delete, and
    /// never for reads.
    /// </summary>
    public event Action? ProfilesChanged;

    /// <summary>
    /// A JSON null body gives an empty list, and a failure status throws from GetFromJsonAsync.
    /// </summary>
    public async Task<List<SharedProfile>> GetAllProfilesAsync()
        => await _httpClient.GetFromJsonAsync<List<SharedProfile>>(BaseUrl) ?? new();

    public async Task<SharedProfile?> GetProfileAsync(string userId)
    {
        using var response = await _httpClient.GetAsync(ProfileUrl(userId));
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SharedProfile>();
    }

    public async Task<SharedProfile> UpdateProfileAsync(string userId, SharedProfile profile)
    {
        // This overwrites the caller's object so that the body's UserId always matches the user in
        // the URL.
        profile.UserId = userId;
        using var response = await _httpClient.PutAsJsonAsync(ProfileUrl(userId), profile);
        return await ChangedAsync(response);
    }

    /// <summary>
    /// Sets the given fields (a <see cref="SharedProfile"/> property or its alias, else a custom field); the server
    /// creates the profile when it has none.
    /// </summary>
    public async Task<SharedProfile> PatchProfileAsync(string userId, IDictionary<string, object?> updates)
    {
        // Keys are mapped through FieldName first; if two keys map to the same name, ToDictionary
        // throws before anything is sent.
        var body = updates.ToDictionary(u => SharedProfileService.FieldName(u.Key), u => u.Value);
        using var response = await _httpClient.PatchAsJsonAsync(ProfileUrl(userId), body);
        return await ChangedAsync(response);
    }

    public async Task DeleteProfileAsync(string userId)
    {
        using var response = await _httpClient.DeleteAsync(ProfileUrl(userId));
        // Deleting a profile that does not exist counts as done and raises no event.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return;
        response.EnsureSuccessStatusCode();
        ProfilesChanged?.Invoke();
    }

    private async Task<SharedProfile> ChangedAsync(HttpResponseMessage response)
    {
        response.EnsureSuccessStatusCode();
        var profile = (await response.Content.ReadFromJsonAsync<SharedProfile>())!;
        ProfilesChanged?.Invoke();
        return profile;
    }

    /// <summary>
    /// With no SharedProfile options or no endpoint, BaseUrl is empty and ProfileUrl yields a
    /// relative path such as "/u1".
    /// </summary>
    private string BaseUrl => _options.SharedProfile?.ApiEndpoint?.TrimEnd('/') ?? "";

    private string ProfileUrl(string userId) => $"{BaseUrl}/{Uri.EscapeDataString(userId)}";
}
