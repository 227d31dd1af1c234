using System.Net;
using System.Net.Http.Json;
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity;

/// <summary>
/// Keeps the signed-in user's profile on the profile API at <see cref="IdentityOptions.ProfileApiEndpoint"/>
/// (<see cref="ProfileStorageMode.RemoteApi"/>): <c>GET</c>/<c>PUT {endpoint}/users/{userId}</c>.
/// </summary>
public class RemoteUserProfileService : IUserProfileService
{
    private readonly IdentityOptions _options;
    private readonly ICurrentUser _currentUser;
    private readonly HttpClient _httpClient;

    public RemoteUserProfileService(IdentityOptions options, ICurrentUser currentUser, HttpClient httpClient)
    {
        _options = options;
        _currentUser = currentUser;
        _httpClient = httpClient;
    }

    /// <summary>
    /// Gets the server's copy of the profile; null when no user is signed in or the server has none.
    /// </summary>
    public async Task<SharedProfile?> GetProfileAsync()
    {
        if (!_currentUser.IsAuthenticated || _currentUser.UserId == null)
            return null;

        // 404 means the server holds no profile and returns null; other failure statuses throw.
        using var response = await _httpClient.GetAsync(UserUrl(_currentUser.UserId));
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SharedProfile>();
    }

    public async Task<SharedProfile?> UpdateProfileAsync(SharedProfile profile)
    {
        if (!_currentUser.IsAuthenticated || _currentUser.UserId == null)
            return null;

        // UserId is forced to the signed-in user, so this method only writes that user's URL. The
        // caller's object is changed in place.
        profile.UserId = _currentUser.UserId;
        profile.UpdatedAt = DateTimeOffset.UtcNow;
        await StoreAsync(profile);
        return profile;
    }

    /// <summary>
    /// Sends <paramref name="profile"/> to the server as it is.
    /// </summary>
    internal async Task StoreAsync(SharedProfile profile)
    {
        using var response = await _httpClient.PutAsJsonAsync(UserUrl(profile.UserId), profile);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// With no endpoint set, this yields a relative "/users/{id}".
    /// </summary>
    private string UserUrl(string userId) =>
        $"{_options.ProfileApiEndpoint?.TrimEnd('/')}/users/{Uri.EscapeDataString(userId)}";
}
