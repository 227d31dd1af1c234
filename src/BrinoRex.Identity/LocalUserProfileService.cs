using BrinoRex.Core.Identity;

namespace BrinoRex.Identity;

/// <summary>
/// Keeps the signed-in user's profile in the local <see cref="IIdentityStorage"/> (<see cref="ProfileStorageMode.LocalOnly"/>).
/// </summary>
public class LocalUserProfileService : IUserProfileService
{
    /// <summary>
    /// One entry per user: the key is "user_profile:" followed by the user id.
    /// </summary>
    private const string KeyPrefix = "user_profile:";
    private readonly ICurrentUser _currentUser;
    private readonly IIdentityStorage _storage;

    public LocalUserProfileService(ICurrentUser currentUser, IIdentityStorage storage)
    {
        _currentUser = currentUser;
        _storage = storage;
    }

    /// <summary>
    /// Gets the stored profile, or one made from the signed-in user's claims (never saved, so <c>UpdatedAt</c> is unset).
    /// </summary>
    public async Task<SharedProfile?> GetProfileAsync()
    {
        // Null when signed out or when the signed-in user has no id.
        if (!_currentUser.IsAuthenticated || _currentUser.UserId == null)
            return null;

        // The claims-based fallback is rebuilt on every call until UpdateProfileAsync stores one.
        return await _storage.GetAsync<SharedProfile>(KeyPrefix + _currentUser.UserId)
            ?? new SharedProfile
            {
                UserId = _currentUser.UserId,
                DisplayName = _currentUser.DisplayName,
                AvatarUrl = _currentUser.AvatarUrl
            };
    }

    public async Task<SharedProfile?> UpdateProfileAsync(SharedProfile profile)
    {
        if (!_currentUser.IsAuthenticated || _currentUser.UserId == null)
            return null;

        // The passed object is changed in place; it is always stored under the signed-in user's
        // key, whatever UserId it had.
        profile.UserId = _currentUser.UserId;
        // Only this path stamps UpdatedAt; StoreAsync keeps the value it is given.
        profile.UpdatedAt = DateTimeOffset.UtcNow;
        await StoreAsync(profile);
        return profile;
    }

    /// <summary>
    /// Stores <paramref name="profile"/> as it is (a copy of the server's, for <see cref="HybridUserProfileService"/>).
    /// </summary>
    internal ValueTask StoreAsync(SharedProfile profile) => _storage.SetAsync(KeyPrefix + profile.UserId, profile);
}
