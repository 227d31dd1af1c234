using BrinoRex.Core.Identity;

namespace BrinoRex.Identity;

/// <summary>
/// Keeps the profile on the profile API and a copy in local storage (<see cref="ProfileStorageMode.Hybrid"/>).
/// While the server is unreachable the local copy is read and written; the newer of the two copies wins
/// when the server answers again.
/// </summary>
public class HybridUserProfileService : IUserProfileService
{
    private readonly LocalUserProfileService _local;
    private readonly RemoteUserProfileService _remote;

    public HybridUserProfileService(LocalUserProfileService local, RemoteUserProfileService remote)
    {
        _local = local;
        _remote = remote;
    }

    public async Task<SharedProfile?> GetProfileAsync()
    {
        var local = await _local.GetProfileAsync();
        // No local profile means no signed-in user, and the server is not asked.
        if (local == null)
            return null;

        try
        {
            var remote = await _remote.GetProfileAsync();
            // On equal timestamps the server copy wins and is written locally.
            if (remote != null && remote.UpdatedAt >= local.UpdatedAt)
            {
                await _local.StoreAsync(remote);
                return remote;
            }

            // Changed here while the server was unreachable (or never sent): the local copy goes up.
            if (local.UpdatedAt != default)
                await _remote.StoreAsync(local);
        }
        catch (HttpRequestException)
        {
            // Server unreachable: the local copy stands in.
        }
        // The local copy is returned when it is newer or when the server is unreachable.
        return local;
    }

    public async Task<SharedProfile?> UpdateProfileAsync(SharedProfile profile)
    {
        // The local write comes first, so the change survives an unreachable server. Failures
        // other than HttpRequestException propagate.
        var saved = await _local.UpdateProfileAsync(profile);
        if (saved == null)
            return null;

        try
        {
            await _remote.StoreAsync(saved);
        }
        catch (HttpRequestException)
        {
            // Server unreachable: sent on the next read that reaches it.
        }
        return saved;
    }
}
