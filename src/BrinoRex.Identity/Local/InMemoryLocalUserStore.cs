/*
 * Keeps local users in a dictionary keyed by UserId, plus the id of the last signed-in user, in
 * process memory only, so nothing survives a restart. Each method does its work at once and
 * returns an already completed task, and no locking is used.
 */
namespace BrinoRex.Identity.Local;

/// <summary>
/// 内存本地用户存储（仅开发/测试用）
/// </summary>
public class InMemoryLocalUserStore : ILocalUserStore
{
    private readonly Dictionary<string, LocalUser> _users = new();
    private string? _lastSignedInUserId;

    public Task<LocalUser?> FindByIdAsync(string userId)
    {
        // A missing id leaves the out variable at its default, so the task yields null.
        _users.TryGetValue(userId, out var user);
        return Task.FromResult(user);
    }

    public Task<IReadOnlyList<LocalUser>> GetAllAsync()
        => Task.FromResult<IReadOnlyList<LocalUser>>(_users.Values.ToList());

    /// <summary>
    /// Clears first, then inserts in order; a later entry with the same UserId overwrites an
    /// earlier one, so duplicates collapse to the last.
    /// </summary>
    public Task ReplaceAllAsync(IReadOnlyList<LocalUser> users)
    {
        _users.Clear();
        foreach (var user in users)
            _users[user.UserId] = user;
        return Task.CompletedTask;
    }

    public Task SaveAsync(LocalUser user)
    {
        _users[user.UserId] = user;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string userId)
    {
        _users.Remove(userId);
        return Task.CompletedTask;
    }

    public Task<string?> GetLastSignedInUserIdAsync()
        => Task.FromResult(_lastSignedInUserId);

    public Task SetLastSignedInUserIdAsync(string userId)
    {
        _lastSignedInUserId = userId;
        return Task.CompletedTask;
    }
}
