/*
 * Manages local user records through ILocalUserStore. It creates users with IDs derived from their
 * display names, signs users in and out, edits remote-account bindings, and supplies a guest
 * account. The signed-in user is only an ID held in memory, and GetCurrentUserAsync reads that
 * user from the store each time. The last signed-in ID is also persisted so it can be restored at
 * startup. Updates go through UpdateUserAsync, which saves the changed record and raises
 * UserChanged only when the record belongs to the current user.
 */
namespace BrinoRex.Identity.Local;

/// <summary>
/// 本地用户服务实现。
/// 
/// 提供本地用户的完整生命周期管理：
/// - 创建 / 删除 / 更新本地用户
/// - 本地密码登录 / 退出
/// - 关联 / 取消关联远程账号
/// - 访客身份管理
/// 
/// 用户数据通过 <see cref="ILocalUserStore"/> 持久化。
/// </summary>
public class LocalUserService : ILocalUserService
{
    private readonly LocalIdentityOptions _options;
    private readonly ILocalUserStore _store;
    /// <summary>
    /// In memory only; it starts null on each new instance until SignInAsync sets it.
    /// </summary>
    private string? _currentUserId;

    public event Action<LocalUser>? UserChanged;

    public LocalUserService(LocalIdentityOptions options, ILocalUserStore store)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async Task<LocalUser> CreateUserAsync(string displayName, string? password = null)
    {
        // Rejects any display name whose slug equals the guest ID, ignoring case, so a created
        // user cannot take the guest's ID.
        if (string.Equals(SlugifyDisplayName(displayName), _options.GuestUserId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Display name '{_options.GuestUserId}' is reserved for the guest account.");
        }

        var existingUsers = await _store.GetAllAsync();
        // The ID comes from the display name plus a numeric suffix when needed; the display name
        // itself is stored unchanged.
        var userId = CreateLocalUserId(displayName, existingUsers);

        var user = new LocalUser
        {
            UserId = userId,
            DisplayName = displayName,
            CreatedAt = DateTimeOffset.UtcNow,
            LastLoginAt = DateTimeOffset.UtcNow,
        };

        if (password != null)
            user.SetPassword(password);

        await _store.SaveAsync(user);
        return user;
    }

    public Task<IReadOnlyList<LocalUser>> GetAllUsersAsync()
        => _store.GetAllAsync();

    public Task<LocalUser?> GetUserAsync(string userId)
        => _store.FindByIdAsync(userId);

    public async Task DeleteUserAsync(string userId)
    {
        // Clears the current ID first so GetCurrentUserAsync stops returning the deleted user.
        if (_currentUserId == userId)
            _currentUserId = null;

        await _store.DeleteAsync(userId);
    }

    public async Task<LocalUser> UpdateUserAsync(string userId, Action<LocalUser> update)
    {
        // Throws rather than creating a user when the ID is unknown.
        var user = await _store.FindByIdAsync(userId)
            ?? throw new KeyNotFoundException($"User '{userId}' not found.");

        update(user);
        await _store.SaveAsync(user);

        if (userId == _currentUserId)
            UserChanged?.Invoke(user);

        return user;
    }

    public async Task<bool> SignInAsync(string userId, string? password = null)
    {
        var user = await _store.FindByIdAsync(userId);
        if (user == null)
            return false;

        // Checked with the given password, which may be null; a failed check returns false without
        // saving.
        if (!user.VerifyPassword(password))
            return false;

        user.LastLoginAt = DateTimeOffset.UtcNow;
        await _store.SaveAsync(user);
        // Persisted so a later startup can restore this user.
        await _store.SetLastSignedInUserIdAsync(userId);

        _currentUserId = userId;
        UserChanged?.Invoke(user);
        return true;
    }

    public async Task SignOutAsync()
    {
        _currentUserId = null;
        // Storing null clears the user to restore on the next start.
        await _store.SetLastSignedInUserIdAsync(null);
    }

    public async Task<LocalUser?> GetCurrentUserAsync()
    {
        if (_currentUserId == null)
            return null;
        return await _store.FindByIdAsync(_currentUserId);
    }

    public async Task LinkRemoteAccountAsync(string localUserId, string remoteUserId)
    {
        await UpdateUserAsync(localUserId, u => u.LinkedRemoteUserId = remoteUserId);
    }

    public async Task UnlinkRemoteAccountAsync(string localUserId)
    {
        await UpdateUserAsync(localUserId, u => u.LinkedRemoteUserId = null);
    }

    public async Task<LocalUserRemoteBinding?> GetRemoteBindingAsync(string localUserId, string serverKey)
    {
        var user = await GetUserAsync(localUserId);
        if (user == null || string.IsNullOrWhiteSpace(serverKey))
            return null;

        // Bindings are keyed by server key; an unknown user, a blank key or a missing entry all
        // yield null.
        return user.RemoteBindings.TryGetValue(serverKey, out var binding) ? binding : null;
    }

    public async Task UpsertRemoteBindingAsync(string localUserId, LocalUserRemoteBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentException.ThrowIfNullOrWhiteSpace(binding.ServerKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(binding.RemoteUserId);
        // The canonical sync ID is required here; it is the value the ID migration later uses as
        // the user's new ID.
        ArgumentException.ThrowIfNullOrWhiteSpace(binding.CanonicalSyncUserId);

        await UpdateUserAsync(localUserId, user =>
        {
            // Replaces any binding already stored under the same server key, and makes this remote
            // user the linked one.
            user.RemoteBindings[binding.ServerKey] = binding;
            user.LinkedRemoteUserId = binding.RemoteUserId;
        });
    }

    public async Task RemoveRemoteBindingAsync(string localUserId, string serverKey)
    {
        if (string.IsNullOrWhiteSpace(serverKey))
            return;

        await UpdateUserAsync(localUserId, user =>
        {
            user.RemoteBindings.Remove(serverKey);
            // After removal, the linked remote ID falls back to the first remaining binding in
            // dictionary order, or to null when none is left.
            user.LinkedRemoteUserId = user.RemoteBindings.Count > 0
                ? user.RemoteBindings.Values.First().RemoteUserId
                : null;
        });
    }

    public async Task<LocalUser> GetOrCreateGuestAsync()
    {
        // Throws when guests are disabled rather than returning null.
        if (!_options.AllowGuest)
            throw new InvalidOperationException("Guest access is not allowed.");

        // Reuses the stored guest if present; a new guest is saved but not signed in.
        var guest = await _store.FindByIdAsync(_options.GuestUserId);
        if (guest != null)
            return guest;

        guest = new LocalUser
        {
            UserId = _options.GuestUserId,
            DisplayName = _options.GuestDisplayName,
            IsGuest = true,
            CreatedAt = DateTimeOffset.UtcNow,
            LastLoginAt = DateTimeOffset.UtcNow,
        };
        await _store.SaveAsync(guest);
        return guest;
    }

    private static string CreateLocalUserId(
        string displayName,
        IReadOnlyList<LocalUser> existingUsers)
    {
        var baseId = SlugifyDisplayName(displayName);
        // Example: with "anna" and "anna-2" taken, the loop tries "anna-2", then "anna-3", and
        // returns "anna-3"; matching ignores case.
        if (existingUsers.All(u => !string.Equals(u.UserId, baseId, StringComparison.OrdinalIgnoreCase)))
            return baseId;

        var suffix = 2;
        while (existingUsers.Any(u =>
                   string.Equals(u.UserId, $"{baseId}-{suffix}", StringComparison.OrdinalIgnoreCase)))
        {
            suffix++;
        }

        return $"{baseId}-{suffix}";
    }

    private static string SlugifyDisplayName(string displayName)
    {
        // FormKC folds compatibility forms, such as full-width letters, to their plain forms
        // before lowercasing.
        var normalized = displayName.Trim().Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant();
        var sb = new System.Text.StringBuilder(normalized.Length);

        var lastWasDash = false;
        foreach (var ch in normalized)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(ch);
                lastWasDash = false;
                continue;
            }

            // Other punctuation is dropped; whitespace, dash, underscore and dot become
            // separators.
            if (!char.IsWhiteSpace(ch) && ch != '-' && ch != '_' && ch != '.')
                continue;

            // Skips leading separators and collapses runs, so "a - b" yields "a-b".
            if (sb.Length == 0 || lastWasDash)
                continue;

            sb.Append('-');
            lastWasDash = true;
        }

        var slug = sb.ToString().Trim('-');
        // Example: " Anna Lee_2 " gives "anna-lee-2"; a name with no letters or digits falls back
        // to "user".
        return string.IsNullOrWhiteSpace(slug) ? "user" : slug;
    }
}
