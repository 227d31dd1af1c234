namespace BrinoRex.Identity.Users;

using System.Threading;
using System.Threading.Tasks;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.ServerProfile;

/// <summary>
/// Canonical-user-id service. Owns the two id rules under one
/// seam so AppUserContextProvider, AuthState, ProfileAuthenticateFlow, and
/// UserSyncService don't have to reimplement them:
///
/// <list type="bullet">
/// <item><b>Local id.</b> Mint a fresh GUID for net-new local users
/// (<see cref="CreateLocalUserId"/>).</item>
/// <item><b>Remote id.</b> When a server's IdP exposes origin+subject (the
/// tuple from the server's profile-auth/resolve response), derive a
/// deterministic GUID from <c>origin|subject</c> so two different servers
/// that issue the same OIDC sub for the same human still produce the same
/// canonical id.</item>
/// <item><b>ObjectId guard.</b> Treat BSON-ObjectId-shaped strings (24 hex chars)
/// as legacy and let the caller mint a fresh GUID rather than promote the
/// legacy id to canonical.</item>
/// </list>
/// </summary>
public interface ICanonicalUserIdService
{
    /// <summary>True iff <paramref name="value"/> looks like a legacy BSON ObjectId (24 hex chars).</summary>
    bool IsObjectId(string? value);

    /// <summary>Mint a fresh GUID-shaped local user id.</summary>
    string CreateLocalUserId();

    /// <summary>
    /// Deterministic GUID derived from the IdP-supplied <c>origin</c> + <c>subject</c>
    /// tuple. Two users on different servers but the same human produce the same GUID.
    /// </summary>
    /// <param name="remoteIdentity">The server-confirmed origin + subject pair.</param>
    string ComputeDeterministicRemoteUserId(RemoteUserIdentity remoteIdentity);

    /// <summary>
    /// Resolve the canonical id for a remote-user record. Looks up an existing
    /// <see cref="LocalUserRemoteBinding"/> for the snapshot by its origin/subject
    /// first, then reconciles against the in-flight identity if supplied:
    /// <list type="bullet">
    /// <item>Stored binding has the same subject → reuse <c>binding.RemoteLocalUserId</c>
    ///       (provider/host changes preserve identity).</item>
    /// <item>Stored binding has a different subject (server reset) → mint a fresh GUID
    ///       so the new account doesn't inherit prior history.</item>
    /// <item>No binding, no origin+subject → mint a fresh GUID
    ///       (legacy server that doesn't expose the tuple).</item>
    /// </list>
    /// </summary>
    Task<string> GetOrCreateRemoteCanonicalUserIdAsync(
        RemoteUserIdentity? remoteIdentity,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Canonical-id decision for the sync queue.
    /// <list type="bullet">
    /// <item><b>Guest:</b> always <c>null</c>. Local/guest writes never enter the sync queue.</item>
    /// <item><b>Local-only, authenticated:</b> prefer <see cref="BrinoRex.Core.Identity.ICurrentUser.StableId"/>
    /// if it is not a legacy ObjectId; otherwise mint a fresh GUID and persist it via
    /// <see cref="ILocalUserService.UpdateUserAsync"/> so the user's stable id rotates once
    /// to the canonical form.</item>
    /// <item><b>Remote-profile, authenticated:</b> resolve the canonical id for the user's
    /// binding on the active server. If the user has no remote binding yet, mint a fresh
    /// local GUID and persist it as the user's stable id (a provisional shape).</item>
    /// </list>
    /// </summary>
    /// <param name="user">Current user — null or unauthenticated short-circuits to null.</param>
    /// <param name="activeProfile">The server profile the user is currently signed into. Required for the remote branch.</param>
    /// <param name="cancellationToken">Token to cancel the lookup/persistence.</param>
    /// <returns>The canonical user id, or <c>null</c> for guest/unauthenticated users (sync disabled).</returns>
    Task<string?> ResolveSyncUserIdAsync(
        ICurrentUser? user,
        ServerProfile? activeProfile,
        CancellationToken cancellationToken = default);
}
