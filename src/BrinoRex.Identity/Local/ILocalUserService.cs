/*
 * Declares the local-user operations: creating, listing, reading, updating and deleting users,
 * signing in and out, linking one remote account, and managing per-server remote bindings
 * identified by local user id and server key.
 */
namespace BrinoRex.Identity.Local;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrinoRex.Core.Identity;

/// <summary>
/// Unified local-user lifecycle service.
/// Owns full local-user CRUD plus local/binding sign-in state handling.
/// </summary>
public interface ILocalUserService
{
    Task<LocalUser> CreateUserAsync(string displayName, string? password = null);

    Task<IReadOnlyList<LocalUser>> GetAllUsersAsync();

    Task<LocalUser> GetUserAsync(string userId);

    Task DeleteUserAsync(string userId);

    /// <summary>
    /// The caller's callback edits the user, and the edited user is returned.
    /// </summary>
    Task<LocalUser> UpdateUserAsync(string userId, Action<LocalUser> update);

    Task<bool> SignInAsync(string userId, string? password = null);

    Task SignOutAsync();

    Task<LocalUser> GetCurrentUserAsync();

    Task LinkRemoteAccountAsync(string localUserId, string remoteUserId);

    Task UnlinkRemoteAccountAsync(string localUserId);

    /// <summary>
    /// Each binding is looked up by both the local user id and the server key.
    /// </summary>
    Task<LocalUserRemoteBinding> GetRemoteBindingAsync(string localUserId, string serverKey);

    Task UpsertRemoteBindingAsync(string localUserId, LocalUserRemoteBinding binding);

    Task RemoveRemoteBindingAsync(string localUserId, string serverKey);

    Task<LocalUser> GetOrCreateGuestAsync();

    event Action<LocalUser>? UserChanged;
}
