using System.Security.Cryptography;

namespace BrinoRex.Identity.Local;

/// <summary>
/// A user account kept on the device, with optional bindings to remote accounts.
/// </summary>
public class LocalUser
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 100_000;

    public string UserId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Email { get; set; }
    public string? AvatarUrl { get; set; }

    /// <summary>Salted password hash (never the password); null when the user has no password.</summary>
    public string? PasswordHash { get; set; }

    public bool IsGuest { get; set; }
    public string? LinkedRemoteUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset LastLoginAt { get; set; }
    public Dictionary<string, object?> Metadata { get; set; } = new();

    /// <summary>Remote account bindings, keyed by server key (see <see cref="RemoteBindingServerKey"/>).</summary>
    public Dictionary<string, LocalUserRemoteBinding> RemoteBindings { get; set; } = new();

    /// <summary>Stores a salted PBKDF2 hash of <paramref name="password"/>.</summary>
    public void SetPassword(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        PasswordHash = $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
    }

    /// <summary>True when <paramref name="password"/> matches; a user without a password accepts any.</summary>
    public bool VerifyPassword(string? password)
    {
        if (string.IsNullOrEmpty(PasswordHash))
            return true;
        if (password == null)
            return false;

        var parts = PasswordHash.Split('.');
        if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations))
            return false;

        var salt = Convert.FromBase64String(parts[1]);
        var expected = Convert.FromBase64String(parts[2]);
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}

/// <summary>
/// A local user's binding to an account on a remote (OIDC) server.
/// </summary>
public class LocalUserRemoteBinding
{
    /// <summary>Key of the server the account lives on (see <see cref="RemoteBindingServerKey"/>).</summary>
    public string ServerKey { get; set; } = "";
    public string RemoteUserId { get; set; } = "";

    /// <summary>User id the account syncs under.</summary>
    public string? CanonicalSyncUserId { get; set; }
    public string? ProviderType { get; set; }
    public string? Authority { get; set; }
    public string? Realm { get; set; }
}
