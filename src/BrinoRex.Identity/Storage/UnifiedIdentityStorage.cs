using BrinoRex.Core.Storage;

namespace BrinoRex.Identity.Storage;

/// <summary>
/// Adapter that implements <see cref="IIdentityStorage"/> over an <see cref="IKeyValueStore"/>.
/// <para>
/// <b>Note:</b> unlike <see cref="LocalStorageIdentityStorage"/>, this adapter does NOT add the legacy
/// <c>brinorex_identity_</c> key prefix. Identity code that intends to share the global preferences store
/// must therefore use distinct keys (e.g. <c>"identity.access_token"</c>) to avoid collisions.
/// </para>
/// </summary>
public sealed class UnifiedIdentityStorage : IIdentityStorage
{
    private readonly IKeyValueStore _kv;

    public UnifiedIdentityStorage(IKeyValueStore kv)
    {
        // No prefix is added. Keys go to the shared store unchanged.
        _kv = kv ?? throw new ArgumentNullException(nameof(kv));
    }

    /// <inheritdoc/>
    public ValueTask<T?> GetAsync<T>(string key) => ValueTask.FromResult(_kv.Get<T>(key));

    /// <inheritdoc/>
    public ValueTask SetAsync<T>(string key, T value)
    {
        // A null value deletes the key instead of storing null, so a later GetAsync returns
        // default.
        if (value is null)
        {
            return RemoveAsync(key);
        }

        _kv.Set(key, value);
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc/>
    public ValueTask RemoveAsync(string key)
    {
        _kv.Remove(key);
        return ValueTask.CompletedTask;
    }
}
