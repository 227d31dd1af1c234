/*
 * Builds and compares keys for OIDC remote bindings from an issuer formed by an authority URL and
 * a realm. Create prefixes the normalized issuer with "oidc|". FindBindingEntry tries that exact
 * key first, then falls back to matching each binding's own authority and realm, so bindings
 * stored under other keys are still found.
 */
using BrinoRex.Identity.ServerProfile;

namespace BrinoRex.Identity.Local;

/// <summary>Canonical keys for OIDC remote account bindings stored on a local user.</summary>
public static class RemoteBindingServerKey
{
    public static string Create(ServerProfile.ServerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return "oidc|" + NormalizeIssuer(profile.AuthServer.Url, profile.AuthServer.Realm);
    }

    public static bool MatchesProfile(LocalUserRemoteBinding binding, ServerProfile.ServerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(profile);
        return MatchesIssuer(binding, NormalizeIssuer(profile.AuthServer.Url, profile.AuthServer.Realm));
    }

    public static bool MatchesIssuer(LocalUserRemoteBinding binding, string issuer)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (string.IsNullOrWhiteSpace(issuer))
            return false;
        // A blank provider type counts as OIDC; any other named type never matches.
        if (!string.IsNullOrWhiteSpace(binding.ProviderType) &&
            !string.Equals(binding.ProviderType, "oidc", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var bindingIssuer = NormalizeIssuer(binding.Authority, binding.Realm);
        return !string.IsNullOrWhiteSpace(bindingIssuer) &&
               string.Equals(bindingIssuer, issuer, StringComparison.OrdinalIgnoreCase);
    }

    public static KeyValuePair<string, LocalUserRemoteBinding>? FindBindingEntry(
        LocalUser user,
        ServerProfile.ServerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(profile);

        var key = Create(profile);
        // Exact key first; otherwise the first binding whose issuer matches is returned, in
        // dictionary order.
        if (user.RemoteBindings.TryGetValue(key, out var direct))
            return new KeyValuePair<string, LocalUserRemoteBinding>(key, direct);

        foreach (var kvp in user.RemoteBindings)
        {
            if (MatchesProfile(kvp.Value, profile))
                return kvp;
        }

        return null;
    }

    public static string NormalizeIssuer(string? authority, string? realm)
    {
        var raw = authority?.Trim().TrimEnd('/') ?? "";
        if (string.IsNullOrWhiteSpace(raw))
            return "";
        // Only absolute URIs are rewritten; other text is used as trimmed.
        if (Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            var builder = new UriBuilder(uri);
            if (builder.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
                builder.Host = "localhost";
            raw = builder.Uri.ToString().TrimEnd('/');
        }

        // An authority that already contains "/realms/" keeps its own realm, and the realm
        // argument is ignored.
        if (raw.Contains("/realms/", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(realm))
            return raw;
        return raw + "/realms/" + realm.Trim();
    }
}
