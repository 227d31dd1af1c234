/*
 * A contract for managing every user's shared profile by user id: listing, fetching, replacing,
 * patching with a field map and deleting, plus an event raised when profiles change.
 */
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Admin;

/// <summary>
/// Manages the shared profiles of all users.
/// </summary>
public interface ISharedProfileAdminService
{
    event Action? ProfilesChanged;

    Task<List<SharedProfile>> GetAllProfilesAsync();
    Task<SharedProfile?> GetProfileAsync(string userId);
    Task<SharedProfile> UpdateProfileAsync(string userId, SharedProfile profile);
    Task<SharedProfile> PatchProfileAsync(string userId, IDictionary<string, object?> updates);
    Task DeleteProfileAsync(string userId);
}
