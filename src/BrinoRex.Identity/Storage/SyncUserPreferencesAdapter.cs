/*
 * Wraps a synchronous preference store behind the async preference interface: each Get or Set
 * overload checks the token, calls the matching synchronous overload and returns an already
 * completed ValueTask. No work is deferred, so the inner store runs on the caller's thread and its
 * exceptions are thrown straight from the call instead of through the returned task.
 */
using BrinoRex.Core;

namespace BrinoRex.Identity.Storage;

/// <summary>
/// Exposes a synchronous <see cref="IUserPreferences"/> as <see cref="IAsyncUserPreferences"/>.
/// </summary>
internal sealed class SyncUserPreferencesAdapter : IAsyncUserPreferences
{
    private readonly IUserPreferences _inner;

    public SyncUserPreferencesAdapter(IUserPreferences inner)
    {
        // A null inner store fails at construction instead of on first use.
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    /// <inheritdoc/>
    public ValueTask<string> GetAsync(string key, string defaultValue, CancellationToken ct = default)
    {
        // Cancellation is checked only before the call; once the inner store runs it cannot be
        // cancelled.
        ct.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_inner.Get(key, defaultValue));
    }

    /// <inheritdoc/>
    public ValueTask SetAsync(string key, string value, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        _inner.Set(key, value);
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc/>
    public ValueTask<bool> GetAsync(string key, bool defaultValue, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_inner.Get(key, defaultValue));
    }

    /// <inheritdoc/>
    public ValueTask SetAsync(string key, bool value, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        _inner.Set(key, value);
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc/>
    public ValueTask<int> GetAsync(string key, int defaultValue, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_inner.Get(key, defaultValue));
    }

    /// <inheritdoc/>
    public ValueTask SetAsync(string key, int value, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        _inner.Set(key, value);
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc/>
    public ValueTask<double> GetAsync(string key, double defaultValue, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_inner.Get(key, defaultValue));
    }

    /// <inheritdoc/>
    public ValueTask SetAsync(string key, double value, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        _inner.Set(key, value);
        return ValueTask.CompletedTask;
    }
}
