using BrinoRex.Core.Identity;

namespace BrinoRex.Identity;

/// <summary>
/// Reads and updates the profile of the signed-in user, kept where <see cref="IdentityOptions.ProfileStorage"/> says.
/// </summary>
public interface IUserProfileService
{
    /// <summary>
    /// Gets the signed-in user's profile; null when no user is signed in.
    /// </summary>
    Task<SharedProfile?> GetProfileAsync();

    /// <summary>
    /// Saves <paramref name="profile"/> as the signed-in user's profile and returns it; null when no user is signed in.
    /// </summary>
    Task<SharedProfile?> UpdateProfileAsync(SharedProfile profile);
}
