/*
 * Converts LocalUser to and from a flat dictionary, storing the guest flag as 1 or 0 and both
 * timestamps as Unix milliseconds. FromFenlaLix reverses ToFenlaLix, and the batch helpers apply
 * them element by element into new lists, so one bad row throws for the whole batch.
 */
using BrinoRex.Identity.Local;
namespace BrinoRex.Identity.Migration;
public static class FenlaLixUserAdapter
{
    public static Dictionary<string, object?> ToFenlaLix(LocalUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        return new Dictionary<string, object?>
        {
            ["uid"] = user.UserId,
            ["displayName"] = user.DisplayName,
            ["email"] = user.Email,
            ["avatarUrl"] = user.AvatarUrl,
            ["passwordHash"] = user.PasswordHash,
            ["isGuest"] = user.IsGuest ? 1 : 0,
            ["linkedRemoteUid"] = user.LinkedRemoteUserId,
            ["createdAt"] = user.CreatedAt.ToUnixTimeMilliseconds(),
            ["lastLoginAt"] = user.LastLoginAt.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// Only "uid" is required: a missing or null uid throws ArgumentException. An absent display
    /// name becomes "", and absent numbers read as 0, so a missing createdAt becomes the Unix epoch
    /// and a missing isGuest means not a guest.
    /// </summary>
    public static LocalUser FromFenlaLix(IReadOnlyDictionary<string, object?> data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return new LocalUser
        {
            UserId = GetString(data, "uid") ?? throw new ArgumentException("Missing 'uid'"),
            DisplayName = GetString(data, "displayName") ?? "",
            Email = GetString(data, "email"),
            AvatarUrl = GetString(data, "avatarUrl"),
            PasswordHash = GetString(data, "passwordHash"),
            IsGuest = GetLong(data, "isGuest") == 1,
            LinkedRemoteUserId = GetString(data, "linkedRemoteUid"),
            CreatedAt = DateTimeOffset.FromUnixTimeMilliseconds(GetLong(data, "createdAt")),
            LastLoginAt = DateTimeOffset.FromUnixTimeMilliseconds(GetLong(data, "lastLoginAt"))
        };
    }

    public static IReadOnlyList<LocalUser> BatchFromFenlaLix(IEnumerable<IReadOnlyDictionary<string, object?>> rows)
        => rows.Select(FromFenlaLix).ToList();

    public static IReadOnlyList<Dictionary<string, object?>> BatchToFenlaLix(IEnumerable<LocalUser> users)
        => users.Select(ToFenlaLix).ToList();

    /// <summary>
    /// A key holding null returns null, the same as a missing key; other values are turned into
    /// text with ToString.
    /// </summary>
    private static string? GetString(IReadOnlyDictionary<string, object?> data, string key)
        => data.TryGetValue(key, out var v) ? v?.ToString() : null;

    /// <summary>
    /// Accepts long, int or a numeric string, and hands anything else to Convert.ToInt64, which can
    /// throw. For example, "1700000000000" parses to that number, while a null or missing value
    /// gives 0.
    /// </summary>
    private static long GetLong(IReadOnlyDictionary<string, object?> data, string key)
        => data.TryGetValue(key, out var v) && v != null
            ? v switch
            {
                long l => l,
                int i => i,
                string s when long.TryParse(s, out var parsed) => parsed,
                _ => Convert.ToInt64(v)
            }
            : 0L;
}
