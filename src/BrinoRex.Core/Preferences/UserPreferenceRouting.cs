namespace BrinoRex.Core;

/// <summary>
/// Where a preference is kept.
/// </summary>
public enum UserPreferenceStorageKind
{
    /// <summary>Kept only in the local store.</summary>
    Local,

    /// <summary>Kept in the user's synced store.</summary>
    Synced
}

/// <summary>
/// The scope of a synced preference slot.
/// </summary>
public enum UserPreferenceSyncScopeKind
{
    /// <summary>One value for the user everywhere.</summary>
    Global
}

/// <summary>
/// A slot of the synced store: a key within a scope.
/// </summary>
public sealed record UserPreferenceSyncSlot(string Key, UserPreferenceSyncScopeKind ScopeKind, string ScopeId);

/// <summary>
/// How one preference key is stored, and where else a synced value may be read from.
/// </summary>
public sealed record UserPreferenceRoute(
    UserPreferenceStorageKind StorageKind,
    UserPreferenceSyncScopeKind ScopeKind = UserPreferenceSyncScopeKind.Global,
    string? ScopeId = null,
    IReadOnlyList<UserPreferenceSyncSlot>? ReadFallbackSlots = null);

/// <summary>
/// Decides how each preference key is stored.
/// </summary>
public interface IUserPreferenceRoutingPolicy
{
    UserPreferenceRoute GetRoute(string key);
}

/// <summary>
/// The default routing: every key goes to the user's synced store, in the global scope.
/// </summary>
public sealed class DefaultUserPreferenceRoutingPolicy : IUserPreferenceRoutingPolicy
{
    private static readonly UserPreferenceRoute GlobalSynced = new(UserPreferenceStorageKind.Synced);

    /// <inheritdoc/>
    public UserPreferenceRoute GetRoute(string key) => GlobalSynced;
}

/// <summary>
/// A per-user store of synced preference values, supplied by the host (e.g. backed by a server).
/// </summary>
public interface IUserPreferenceSyncStore
{
    /// <summary>Raised with the user id and slot of a value that changed.</summary>
    event Action<string, UserPreferenceSyncSlot>? Changed;

    string? Get(string userId, UserPreferenceSyncSlot slot);

    void Set(string userId, UserPreferenceSyncSlot slot, string value);
}
