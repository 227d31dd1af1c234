/*
 * Rewrites non-guest local users to the single canonical sync user ID found in their remote
 * bindings. MigrateBoundUsersAsync builds a plan first. It then carries each rename through the
 * stored last signed-in ID, the "user:<id>:" keys in the "core" key-value store, and the user home
 * directories. Only after those steps does it change the user records and write the whole list
 * back with ReplaceAllAsync. Users without exactly one canonical ID, or whose target ID is held by
 * another user, are left alone.
 */
using BrinoRex.Core.IO;
using BrinoRex.Core.Storage;

namespace BrinoRex.Identity.Local;

/// <summary>
/// Migrates locally stored users to the canonical sync user ID
/// taken from their bound remote accounts.
/// </summary>
public sealed class LocalUserIdMigrationService : ILocalUserIdMigrationService
{
    private readonly ILocalUserStore _store;
    private readonly IAppDataStore? _appDataStore;
    private readonly IUserDataPath? _userDataPath;

    public LocalUserIdMigrationService(
        ILocalUserStore store,
        IAppDataStore? appDataStore = null,
        IUserDataPath? userDataPath = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _appDataStore = appDataStore;
        _userDataPath = userDataPath;
    }

    public async Task MigrateBoundUsersAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Materialized so the same LocalUser objects can be renamed and saved back together.
        var users = (await _store.GetAllAsync().ConfigureAwait(false)).ToList();
        if (users.Count == 0)
            return;

        var migrations = BuildMigrationPlan(users);
        if (migrations.Count == 0)
            return;

        await MigrateLastSignedInUserIdAsync(migrations).ConfigureAwait(false);
        await MigrateUserScopedPreferenceKeysAsync(migrations, cancellationToken).ConfigureAwait(false);
        MigrateUserDirectories(migrations);

        // Records are renamed last, after the related data has been moved using the old IDs.
        foreach (var migration in migrations)
        {
            migration.User.UserId = migration.NewUserId;
        }

        await _store.ReplaceAllAsync(users).ConfigureAwait(false);
    }

    private static List<PendingMigration> BuildMigrationPlan(List<LocalUser> users)
    {
        var result = new List<PendingMigration>();
        // Holds every ID in use, compared case-insensitively, and is updated as renames are
        // planned so two users cannot be given the same new ID.
        var reservedIds = new HashSet<string>(users.Select(x => x.UserId), StringComparer.OrdinalIgnoreCase);

        foreach (var user in users)
        {
            if (user.IsGuest)
                continue;

            if (!TryResolveCanonicalSyncUserId(user, out var nextUserId))
                continue;

            // Already canonical under an exact match, so nothing to do.
            if (string.Equals(user.UserId, nextUserId, StringComparison.Ordinal))
                continue;

            // Skips when another user owns the target ID; a change in case only, such as "anna" to
            // "Anna", is still allowed because the match is the user's own ID.
            if (reservedIds.Contains(nextUserId) && !string.Equals(user.UserId, nextUserId, StringComparison.OrdinalIgnoreCase))
                continue;

            reservedIds.Remove(user.UserId);
            reservedIds.Add(nextUserId);
            result.Add(new PendingMigration(user, user.UserId, nextUserId));
        }

        return result;
    }

    /// <summary>
    /// Only updates the stored ID when it exactly matches a user being renamed.
    /// </summary>
    private async Task MigrateLastSignedInUserIdAsync(IReadOnlyList<PendingMigration> migrations)
    {
        var lastUserId = await _store.GetLastSignedInUserIdAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(lastUserId))
            return;

        var match = migrations.FirstOrDefault(x => string.Equals(x.OldUserId, lastUserId, StringComparison.Ordinal));
        if (match == null)
            return;

        await _store.SetLastSignedInUserIdAsync(match.NewUserId).ConfigureAwait(false);
    }

    private async Task MigrateUserScopedPreferenceKeysAsync(
        IReadOnlyList<PendingMigration> migrations,
        CancellationToken cancellationToken)
    {
        if (_appDataStore == null)
            return;

        // The store is initialized on demand before keys are read.
        if (!_appDataStore.IsInitialized)
            await _appDataStore.InitializeAsync().ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();

        var kv = _appDataStore.GetKeyValue("core");
        foreach (var migration in migrations)
        {
            // Example: for a rename from "anna" to "s1", the key "user:anna:theme" becomes
            // "user:s1:theme".
            var prefix = "user:" + migration.OldUserId + ":";
            // Collected into a list first because the loop below adds and removes keys.
            var matchingKeys = kv.GetKeys()
                .Where(key => key.StartsWith(prefix, StringComparison.Ordinal))
                .ToList();

            foreach (var key in matchingKeys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var suffix = key[prefix.Length..];
                var migratedKey = "user:" + migration.NewUserId + ":" + suffix;
                var value = kv.Get(key);
                // A null value is not copied, but the old key is still removed.
                if (value != null)
                    kv.Set(migratedKey, value);
                kv.Remove(key);
            }
        }
    }

    private void MigrateUserDirectories(IReadOnlyList<PendingMigration> migrations)
    {
        if (_userDataPath == null)
            return;

        foreach (var migration in migrations)
        {
            var oldHome = _userDataPath.GetUserHome(migration.OldUserId);
            var newHome = _userDataPath.GetUserHome(migration.NewUserId);

            // A missing old home or an existing new home leaves the directories untouched, so data
            // already at the target is never merged or overwritten.
            if (!Directory.Exists(oldHome) || Directory.Exists(newHome))
                continue;

            // Directory.Move needs the destination's parent to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(newHome)!);

            Directory.Move(oldHome, newHome);
        }
    }

    private static bool TryResolveCanonicalSyncUserId(LocalUser user, out string canonicalSyncUserId)
    {
        canonicalSyncUserId = string.Empty;

        var candidates = user.RemoteBindings.Values
            .Where(static x => !string.IsNullOrWhiteSpace(x.CanonicalSyncUserId))
            .Select(static x => x.CanonicalSyncUserId!)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // No canonical ID, or two or more different ones across the bindings, means no migration
        // for that user.
        if (candidates.Count != 1)
            return false;

        canonicalSyncUserId = candidates[0];
        return true;
    }

    private sealed record PendingMigration(LocalUser User, string OldUserId, string NewUserId);
}
