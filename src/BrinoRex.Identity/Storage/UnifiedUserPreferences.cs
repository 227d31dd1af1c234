/*
 * Stores user preferences as strings, routing each key either to a local key-value store or, when
 * a sync store exists and a user is set, to a sync slot chosen by the routing policy. Local keys
 * are prefixed with the current user id, so SetUserId changes which values are seen, and
 * ScopeChanged announces that. Synced reads try the main slot, then the route's fallback slots,
 * then the local value, which is copied into the main slot when found. Typed members only convert
 * to and from strings, returning the caller's default when a value is missing or fails to parse.
 */
using System;
using BrinoRex.Core;
using BrinoRex.Core.Storage;

namespace BrinoRex.Identity.Storage;

/// <summary>
/// Adapter that implements <see cref="IUserPreferences"/> and <see cref="IAsyncUserPreferences"/>
/// on top of <see cref="IKeyValueStore"/> and an optional server-backed sync store.
/// </summary>
public sealed class UnifiedUserPreferences : IUserPreferences, IAsyncUserPreferences, IUserPreferencesChangeNotifier, IDisposable
{
    private readonly IKeyValueStore _localKv;
    private readonly IUserPreferenceRoutingPolicy _routingPolicy;
    private readonly IUserPreferenceSyncStore? _syncStore;
    /// <summary>
    /// Null when no user is set; then local keys are unscoped and the synced route is never taken.
    /// </summary>
    private string? _userId;

    public event Action? ScopeChanged;
    public event Action<string>? PreferenceChanged;

    public UnifiedUserPreferences(
        IKeyValueStore localKv,
        IUserPreferenceRoutingPolicy? routingPolicy = null,
        IUserPreferenceSyncStore? syncStore = null)
    {
        _localKv = localKv ?? throw new ArgumentNullException(nameof(localKv));
        _routingPolicy = routingPolicy ?? new DefaultUserPreferenceRoutingPolicy();
        _syncStore = syncStore;
        if (_syncStore is not null)
        {
            // Forwards sync store changes as PreferenceChanged; Dispose removes this handler.
            _syncStore.Changed += HandleSyncedPreferenceChanged;
        }
    }

    public void SetUserId(string? userId)
    {
        // Blank or whitespace ids become null, which turns off both syncing and user scoping.
        _userId = string.IsNullOrWhiteSpace(userId) ? null : userId;
        ScopeChanged?.Invoke();
    }

    private void HandleSyncedPreferenceChanged(string userId, UserPreferenceSyncSlot slot)
    {
        // Changes for any user other than the current one are ignored; the comparison is ordinal,
        // so case matters.
        if (!string.Equals(_userId, userId, StringComparison.Ordinal))
        {
            return;
        }

        PreferenceChanged?.Invoke(slot.Key);
    }

    public void Dispose()
    {
        if (_syncStore is not null)
        {
            _syncStore.Changed -= HandleSyncedPreferenceChanged;
        }
    }

    /// <summary>
    /// Example: user u1 and key theme give user:u1:theme; with no user the key is used unchanged.
    /// </summary>
    private string ScopedLocalKey(string key)
        => _userId is null ? key : $"user:{_userId}:{key}";

    private bool TryGetSyncRoute(string key, out UserPreferenceRoute route, out UserPreferenceSyncSlot slot)
    {
        // The out values are placeholders when false is returned; callers read them only on true.
        route = null!;
        slot = null!;
        if (_syncStore is null || string.IsNullOrWhiteSpace(_userId))
        {
            return false;
        }

        route = _routingPolicy.GetRoute(key);
        // Keys the policy does not mark Synced stay local even with a user and a sync store
        // present.
        if (route.StorageKind != UserPreferenceStorageKind.Synced)
        {
            return false;
        }

        slot = CreateSyncSlot(key, route.ScopeKind, route.ScopeId);
        return true;
    }

    private string? GetRaw(string key)
    {
        if (TryGetSyncRoute(key, out var route, out var slot))
        {
            // The null-forgiving operators rely on TryGetSyncRoute having returned true, which
            // requires both a sync store and a user id.
            var value = _syncStore!.Get(_userId!, slot);
            if (value is not null)
            {
                return value;
            }

            if (route.ReadFallbackSlots is not null)
            {
                foreach (var fallbackSlot in route.ReadFallbackSlots)
                {
                    value = _syncStore.Get(_userId!, fallbackSlot);
                    if (value is not null)
                    {
                        return value;
                    }
                }
            }

            // Last resort: a value kept locally under the scoped key is copied into the main sync
            // slot and returned, so later reads find it there.
            var localCachedValue = _localKv.Get(ScopedLocalKey(key));
            if (localCachedValue is not null)
            {
                _syncStore.Set(_userId!, slot, localCachedValue);
                return localCachedValue;
            }

            return null;
        }

        return _localKv.Get(ScopedLocalKey(key));
    }

    private async System.Threading.Tasks.ValueTask<string?> GetRawAsync(string key, System.Threading.CancellationToken ct = default)
    {
        // Mirrors GetRaw; only the local read is awaited, sync store calls run synchronously, and
        // cancellation is checked on entry and before each fallback slot.
        ct.ThrowIfCancellationRequested();
        if (TryGetSyncRoute(key, out var route, out var slot))
        {
            var value = _syncStore!.Get(_userId!, slot);
            if (value is not null)
            {
                return value;
            }

            if (route.ReadFallbackSlots is not null)
            {
                foreach (var fallbackSlot in route.ReadFallbackSlots)
                {
                    ct.ThrowIfCancellationRequested();
                    value = _syncStore.Get(_userId!, fallbackSlot);
                    if (value is not null)
                    {
                        return value;
                    }
                }
            }

            var localCachedValue = await _localKv.GetAsync(ScopedLocalKey(key)).ConfigureAwait(false);
            if (localCachedValue is not null)
            {
                _syncStore.Set(_userId!, slot, localCachedValue);
                return localCachedValue;
            }

            return null;
        }

        return await _localKv.GetAsync(ScopedLocalKey(key)).ConfigureAwait(false);
    }

    private void SetRaw(string key, string value)
    {
        if (TryGetSyncRoute(key, out _, out var slot))
        {
            // Synced writes return without raising PreferenceChanged here; in this class, notice
            // for synced keys comes only through the sync store's Changed event.
            _syncStore!.Set(_userId!, slot, value);
            return;
        }

        _localKv.Set(ScopedLocalKey(key), value);
        // Raised with the unscoped key, the same name the caller passed in.
        PreferenceChanged?.Invoke(key);
    }

    private async System.Threading.Tasks.ValueTask SetRawAsync(string key, string value, System.Threading.CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (TryGetSyncRoute(key, out _, out var slot))
        {
            _syncStore!.Set(_userId!, slot, value);
            return;
        }

        await _localKv.SetAsync(ScopedLocalKey(key), value);
        PreferenceChanged?.Invoke(key);
    }

    /// <inheritdoc/>
    public string Get(string key, string defaultValue) => GetRaw(key) ?? defaultValue;

    /// <inheritdoc/>
    public void Set(string key, string value) => SetRaw(key, value);

    /// <inheritdoc/>
    public bool Get(string key, bool defaultValue)
    {
        var raw = GetRaw(key);
        // bool.TryParse accepts any casing, so the lowercase text written by the bool setters
        // reads back; unparseable text yields the default.
        return raw is not null && bool.TryParse(raw, out var b) ? b : defaultValue;
    }

    /// <inheritdoc/>
    public void Set(string key, bool value) => SetRaw(key, value.ToString().ToLowerInvariant());

    /// <inheritdoc/>
    public async System.Threading.Tasks.ValueTask<string> GetAsync(string key, string defaultValue, System.Threading.CancellationToken ct = default)
    {
        var raw = await GetRawAsync(key, ct).ConfigureAwait(false);
        return raw ?? defaultValue;
    }

    /// <inheritdoc/>
    public System.Threading.Tasks.ValueTask SetAsync(string key, string value, System.Threading.CancellationToken ct = default)
        => SetRawAsync(key, value, ct);

    /// <inheritdoc/>
    public async System.Threading.Tasks.ValueTask<bool> GetAsync(string key, bool defaultValue, System.Threading.CancellationToken ct = default)
    {
        var raw = await GetRawAsync(key, ct).ConfigureAwait(false);
        return raw is not null && bool.TryParse(raw, out var b) ? b : defaultValue;
    }

    /// <inheritdoc/>
    public System.Threading.Tasks.ValueTask SetAsync(string key, bool value, System.Threading.CancellationToken ct = default)
        => SetRawAsync(key, value.ToString().ToLowerInvariant(), ct);

    /// <inheritdoc/>
    public double Get(string key, double defaultValue)
    {
        var raw = GetRaw(key);
        // Reading and writing both use the invariant culture, so 0.5 is stored as 0.5 and reads
        // back whatever the current culture is.
        return raw is not null && double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : defaultValue;
    }

    /// <inheritdoc/>
    public void Set(string key, double value) => SetRaw(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <inheritdoc/>
    public async System.Threading.Tasks.ValueTask<double> GetAsync(string key, double defaultValue, System.Threading.CancellationToken ct = default)
    {
        var raw = await GetRawAsync(key, ct).ConfigureAwait(false);
        return raw is not null && double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : defaultValue;
    }

    /// <inheritdoc/>
    public System.Threading.Tasks.ValueTask SetAsync(string key, double value, System.Threading.CancellationToken ct = default)
        => SetRawAsync(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);

    /// <inheritdoc/>
    public int Get(string key, int defaultValue)
    {
        var raw = GetRaw(key);
        // int.TryParse without a culture uses the current one; non-numeric or out-of-range text
        // yields the default.
        return raw is not null && int.TryParse(raw, out var i) ? i : defaultValue;
    }

    /// <inheritdoc/>
    public void Set(string key, int value) => SetRaw(key, value.ToString());

    /// <inheritdoc/>
    public async System.Threading.Tasks.ValueTask<int> GetAsync(string key, int defaultValue, System.Threading.CancellationToken ct = default)
    {
        var raw = await GetRawAsync(key, ct).ConfigureAwait(false);
        return raw is not null && int.TryParse(raw, out var i) ? i : defaultValue;
    }

    /// <inheritdoc/>
    public System.Threading.Tasks.ValueTask SetAsync(string key, int value, System.Threading.CancellationToken ct = default)
        => SetRawAsync(key, value.ToString(), ct);

    private static UserPreferenceSyncSlot CreateSyncSlot(string key, UserPreferenceSyncScopeKind scopeKind, string? scopeId)
    {
        // Global slots always get an empty scope id; other kinds keep scopeId unless it is null or
        // blank, which also becomes empty.
        var normalizedScopeId = scopeKind == UserPreferenceSyncScopeKind.Global
            ? string.Empty
            : string.IsNullOrWhiteSpace(scopeId) ? string.Empty : scopeId;

        return new UserPreferenceSyncSlot(key, scopeKind, normalizedScopeId);
    }
}
