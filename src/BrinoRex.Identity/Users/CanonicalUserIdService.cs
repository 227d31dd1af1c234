/*
 * Produces 24-character lowercase hex user IDs. Local IDs come from the current second, random
 * bytes and a process-wide counter. Remote IDs come from a SHA-256 over the normalized provider
 * type, issuer and subject, so the same remote user always gets the same ID. When an app data
 * store is given, the service lazily opens its "identity_map" key-value namespace and records each
 * remote identity there, rejecting mismatched entries. ResolveSyncUserIdAsync uses the current
 * user's claims to choose between that remote ID and the user's own ID.
 */
using System.Security.Cryptography;
using System.Text;
using BrinoRex.Core.Identity;
using BrinoRex.Core.Storage;

namespace BrinoRex.Identity.Users;

/// <summary>
/// Default canonical user-id generator and remote-identity mapping store.
/// </summary>
public sealed class CanonicalUserIdService : ICanonicalUserIdService
{
    private const string MappingNamespace = "identity_map";
    /// <summary>
    /// Static, so every instance shares it; seeded with a random value from 0 to 2^24 − 1.
    /// </summary>
    private static int _counter = RandomNumberGenerator.GetInt32(0, 1 << 24);

    private readonly IAppDataStore? _appDataStore;
    private IKeyValueStore? _mappingStore;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public CanonicalUserIdService(IAppDataStore? appDataStore = null)
    {
        _appDataStore = appDataStore;
    }

    /// <inheritdoc />
    public bool IsObjectId(string? value)
    {
        // Accepts exactly 24 hex digits in either case, the length both ID generators produce.
        if (string.IsNullOrWhiteSpace(value) || value.Length != 24)
        {
            return false;
        }

        foreach (var ch in value)
        {
            if (!Uri.IsHexDigit(ch))
            {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc />
    public string CreateLocalUserId()
    {
        Span<byte> bytes = stackalloc byte[12];
        // Seconds are written big-endian into the first four bytes, so with fixed-width hex, IDs
        // from later seconds sort after earlier ones as strings.
        var epoch = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        bytes[0] = (byte)(epoch >> 24);
        bytes[1] = (byte)(epoch >> 16);
        bytes[2] = (byte)(epoch >> 8);
        bytes[3] = (byte)epoch;

        RandomNumberGenerator.Fill(bytes.Slice(4, 5));

        // The mask keeps the low 24 bits, so the counter wraps from 0xFFFFFF back to 0, even after
        // the int itself overflows.
        var counter = Interlocked.Increment(ref _counter) & 0xFFFFFF;
        bytes[9] = (byte)(counter >> 16);
        bytes[10] = (byte)(counter >> 8);
        bytes[11] = (byte)counter;

        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <inheritdoc />
    public string ComputeDeterministicRemoteUserId(RemoteUserIdentity remoteIdentity)
    {
        ArgumentNullException.ThrowIfNull(remoteIdentity);

        var normalized = Normalize(remoteIdentity);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalized.StableKey));
        // Twelve digest bytes give 24 hex characters, equal to the first 24 characters of the
        // RemoteHash built in Normalize; realm and client ID are not hashed, so they never change
        // the ID.
        return Convert.ToHexString(digest[..12]).ToLowerInvariant();
    }

    /// <inheritdoc />
    public async Task<string> GetOrCreateRemoteCanonicalUserIdAsync(RemoteUserIdentity remoteIdentity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(remoteIdentity);

        var normalized = Normalize(remoteIdentity);
        var canonicalUserId = ComputeDeterministicRemoteUserId(normalized.Identity);
        var mappingStore = await GetMappingStoreAsync(cancellationToken);

        // Without a store the deterministic ID is returned and nothing is recorded.
        if (mappingStore is null)
        {
            return canonicalUserId;
        }

        // The same entry is stored twice: under the full 64-character hash of the remote identity
        // and under the 24-character canonical ID.
        var remoteKey = $"remote:{normalized.RemoteHash}";
        var canonicalKey = $"canonical:{canonicalUserId}";
        var existing = await mappingStore.GetAsync<IdentityMapEntry>(remoteKey);
        if (existing is not null)
        {
            EnsureMatching(existing, normalized.Identity, normalized.RemoteHash, canonicalUserId);
            return existing.CanonicalUserId;
        }

        // A canonical-key hit with no remote-key hit is accepted only if the stored hash,
        // provider, issuer and subject equal this identity's; otherwise EnsureMatching throws.
        var canonicalEntry = await mappingStore.GetAsync<IdentityMapEntry>(canonicalKey);
        if (canonicalEntry is not null)
        {
            EnsureMatching(canonicalEntry, normalized.Identity, normalized.RemoteHash, canonicalUserId);
            return canonicalEntry.CanonicalUserId;
        }

        var entry = new IdentityMapEntry
        {
            CanonicalUserId = canonicalUserId,
            ProviderType = normalized.Identity.ProviderType,
            Issuer = normalized.Identity.Issuer,
            Realm = normalized.Identity.Realm,
            ClientId = normalized.Identity.ClientId,
            Subject = normalized.Identity.Subject,
            RemoteHash = normalized.RemoteHash,
            CreatedAt = DateTimeOffset.UtcNow,
            LastSeenAt = DateTimeOffset.UtcNow
        };

        // The remote key is written first, so if the second write fails, the next call still finds
        // the mapping by remote key.
        await mappingStore.SetAsync(remoteKey, entry);
        await mappingStore.SetAsync(canonicalKey, entry);
        return canonicalUserId;
    }

    /// <inheritdoc />
    public async Task<string?> ResolveSyncUserIdAsync(ICurrentUser user, ServerProfile.ServerProfile? activeProfile, CancellationToken cancellationToken = default)
    {
        // Unauthenticated users and users without an ID get null.
        if (user is null || !user.IsAuthenticated || string.IsNullOrWhiteSpace(user.UserId))
        {
            return null;
        }

        // A "guest" ID, in any letter case, is passed through unmapped.
        if (string.Equals(user.UserId, "guest", StringComparison.OrdinalIgnoreCase))
        {
            return user.UserId;
        }

        if (TryCreateRemoteIdentity(user, activeProfile, out var remoteIdentity))
        {
            return await GetOrCreateRemoteCanonicalUserIdAsync(remoteIdentity!, cancellationToken);
        }

        return user.UserId;
    }

    private static bool TryCreateRemoteIdentity(ICurrentUser user, ServerProfile.ServerProfile? activeProfile, out RemoteUserIdentity? remoteIdentity)
    {
        remoteIdentity = null;

        // A "sub" or "iss" claim is required before any remote identity is built.
        var hasRemoteFingerprint = user.Claims.ContainsKey("sub") || user.Claims.ContainsKey("iss");
        if (!hasRemoteFingerprint)
        {
            return false;
        }

        // Missing claims fall back: the subject to the user ID, the issuer to the active profile's
        // auth server URL.
        var subject = user.Claims.TryGetValue("sub", out var sub) ? sub : user.UserId;
        var issuer = user.Claims.TryGetValue("iss", out var iss) ? iss : activeProfile?.AuthServer?.Url;

        if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(issuer))
        {
            return false;
        }

        // When the subject equals the user ID and no auth server URL is configured, the user ID is
        // kept instead of being mapped.
        if (string.Equals(subject, user.UserId, StringComparison.Ordinal) && string.IsNullOrWhiteSpace(activeProfile?.AuthServer?.Url))
        {
            return false;
        }

        // The provider type is always "oidc"; realm and client ID may be null here and become
        // empty strings in Normalize.
        remoteIdentity = new RemoteUserIdentity(
            "oidc",
            issuer,
            activeProfile?.AuthServer?.Realm,
            activeProfile?.AuthServer?.ClientId,
            subject);
        return true;
    }

    private static void EnsureMatching(IdentityMapEntry existing, RemoteUserIdentity expectedIdentity, string expectedRemoteHash, string expectedCanonicalUserId)
    {
        // Realm, client ID and the canonical ID itself are not compared.
        var matches = string.Equals(existing.RemoteHash, expectedRemoteHash, StringComparison.Ordinal)
            && string.Equals(existing.ProviderType, expectedIdentity.ProviderType, StringComparison.Ordinal)
            && string.Equals(existing.Issuer, expectedIdentity.Issuer, StringComparison.Ordinal)
            && string.Equals(existing.Subject, expectedIdentity.Subject, StringComparison.Ordinal);

        if (!matches)
        {
            throw new InvalidOperationException($"Canonical user id collision detected for '{expectedCanonicalUserId}'.");
        }
    }

    private async Task<IKeyValueStore?> GetMappingStoreAsync(CancellationToken cancellationToken)
    {
        // Fast path without the lock; when no app data store was given, it returns null every
        // time.
        if (_mappingStore is not null || _appDataStore is null)
        {
            return _mappingStore;
        }

        await _initLock.WaitAsync(cancellationToken);
        try
        {
            if (_mappingStore is not null)
            {
                return _mappingStore;
            }

            if (!_appDataStore.IsInitialized)
            {
                await _appDataStore.InitializeAsync();
            }

            _mappingStore = _appDataStore.GetKeyValue(MappingNamespace);
            return _mappingStore;
        }
        finally
        {
            _initLock.Release();
        }
    }

    private static NormalizedRemoteIdentity Normalize(RemoteUserIdentity remoteIdentity)
    {
        // Null fields become empty, all fields are trimmed and the provider type is lowercased, so
        // "OIDC " and "oidc" produce the same key.
        var normalizedIdentity = remoteIdentity with
        {
            ProviderType = (remoteIdentity.ProviderType ?? "").Trim().ToLowerInvariant(),
            Issuer = NormalizeIssuer((remoteIdentity.Issuer ?? "").Trim()),
            Realm = (remoteIdentity.Realm ?? "").Trim(),
            ClientId = (remoteIdentity.ClientId ?? "").Trim(),
            Subject = (remoteIdentity.Subject ?? "").Trim()
        };

        if (string.IsNullOrWhiteSpace(normalizedIdentity.ProviderType)
            || string.IsNullOrWhiteSpace(normalizedIdentity.Issuer)
            || string.IsNullOrWhiteSpace(normalizedIdentity.Subject))
        {
            throw new ArgumentException("Remote identity requires provider type, issuer, and subject.");
        }

        // Joined with '\n' as provider, issuer and subject in that order; changing the order or
        // separator changes every derived ID.
        var stableKey = string.Join(
            '\n',
            normalizedIdentity.ProviderType,
            normalizedIdentity.Issuer,
            normalizedIdentity.Subject);
        var remoteHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stableKey))).ToLowerInvariant();
        return new NormalizedRemoteIdentity(normalizedIdentity, stableKey, remoteHash);
    }

    private static string NormalizeIssuer(string issuer)
    {
        // Trailing slashes are removed, and a non-absolute issuer is returned in this trimmed
        // form.
        var trimmed = issuer.TrimEnd('/');
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return trimmed;
        }

        var normalizedUri = new UriBuilder(uri);
        if (normalizedUri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            normalizedUri.Host = "localhost";
        }

        return normalizedUri.Uri.ToString().TrimEnd('/');
    }

    private sealed record NormalizedRemoteIdentity(
        RemoteUserIdentity Identity,
        string StableKey,
        string RemoteHash);

    /// <summary>
    /// Shape stored under both keys; CreatedAt and LastSeenAt are both set only when the entry is
    /// first written.
    /// </summary>
    private sealed class IdentityMapEntry
    {
        public string CanonicalUserId { get; set; } = "";
        public string ProviderType { get; set; } = "";
        public string Issuer { get; set; } = "";
        public string? Realm { get; set; }
        public string? ClientId { get; set; }
        public string Subject { get; set; } = "";
        public string RemoteHash { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset LastSeenAt { get; set; }
    }
}
