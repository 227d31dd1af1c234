/*
 * Persists local user accounts as one list under a single storage key, plus the last signed-in
 * user id under another key. Every change loads the whole list, edits it in memory and writes all
 * of it back.
 */
namespace BrinoRex.Identity.Local;

/// <summary>
/// Local user store kept in an <see cref="IIdentityStorage"/> (the users and the last signed-in user id).
/// </summary>
public class LocalStorageUserStore : ILocalUserStore
{
    private const string UsersKey = "local_users";
    private const string LastUserKey = "local_last_user_id";
    private readonly IIdentityStorage _storage;

    public LocalStorageUserStore(IIdentityStorage storage)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
    }

    public async Task<LocalUser?> FindByIdAsync(string userId)
        => (await LoadAsync()).FirstOrDefault(u => u.UserId == userId);

    public async Task<IReadOnlyList<LocalUser>> GetAllAsync()
        => await LoadAsync();

    /// <summary>
    /// Overwrites the stored list with no merging.
    /// </summary>
    public async Task ReplaceAllAsync(IReadOnlyList<LocalUser> users)
        => await _storage.SetAsync(UsersKey, users.ToList());

    public async Task SaveAsync(LocalUser user)
    {
        var users = await LoadAsync();
        // An upsert: any entry with the same id is removed and the user is appended, so a saved
        // user moves to the end and duplicates collapse to one.
        users.RemoveAll(u => u.UserId == user.UserId);
        users.Add(user);
        await _storage.SetAsync(UsersKey, users);
    }

    public async Task DeleteAsync(string userId)
    {
        var users = await LoadAsync();
        // Writes only when something was removed; an unknown id leaves storage untouched.
        if (users.RemoveAll(u => u.UserId == userId) > 0)
            await _storage.SetAsync(UsersKey, users);
    }

    public async Task<string?> GetLastSignedInUserIdAsync()
        => await _storage.GetAsync<string>(LastUserKey);

    public async Task SetLastSignedInUserIdAsync(string? userId)
    {
        // Null removes the key rather than storing a null value.
        if (userId == null)
            await _storage.RemoveAsync(LastUserKey);
        else
            await _storage.SetAsync(LastUserKey, userId);
    }

    /// <summary>
    /// A missing key gives an empty list, so callers never see null.
    /// </summary>
    private async Task<List<LocalUser>> LoadAsync()
        => (await _storage.GetAsync<List<LocalUser>>(UsersKey))?.ToList() ?? new List<LocalUser>();
}
