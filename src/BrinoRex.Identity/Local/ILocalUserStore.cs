namespace BrinoRex.Identity.Local;

using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Persistence abstraction for the unified <see cref="LocalUser"/> store.
/// Implemented per-platform (device preferences on each app, file-backed on Admin server hosts).
/// </summary>
public interface ILocalUserStore
{
    Task<LocalUser?> FindByIdAsync(string userId);

    Task<IReadOnlyList<LocalUser>> GetAllAsync();

    Task ReplaceAllAsync(IReadOnlyList<LocalUser> users);

    Task SaveAsync(LocalUser user);

    Task DeleteAsync(string userId);

    /// <summary>
    /// Nullable result: callers must handle the case where no sign-in has been recorded.
    /// </summary>
    Task<string?> GetLastSignedInUserIdAsync();

    Task SetLastSignedInUserIdAsync(string userId);
}
