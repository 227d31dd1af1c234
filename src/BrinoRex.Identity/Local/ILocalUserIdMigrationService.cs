namespace BrinoRex.Identity.Local;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Migrates existing bound users' ids onto the deterministic-from-binding rule:
/// any <see cref="LocalUser"/> whose <c>UserId</c> does not match the
/// <see cref="LocalUserRemoteBinding.CanonicalSyncUserId"/> its <see cref="LocalUser.RemoteBindings"/>
/// carry is rewritten to that canonical id.
///
/// <para><b>Idempotent.</b> A user already using the canonical id is skipped without
/// rewriting. Safe to run repeatedly; designed to be wired as a one-shot migration on
/// admin startup before any sign-in flow runs.</para>
/// </summary>
public interface ILocalUserIdMigrationService
{
    /// <summary>
    /// Needs to finish before sign-in begins, because sign-in reads the user ids this call may
    /// rewrite.
    /// </summary>
    Task MigrateBoundUsersAsync(CancellationToken cancellationToken = default);
}
