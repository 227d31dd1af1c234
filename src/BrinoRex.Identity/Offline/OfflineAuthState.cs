namespace BrinoRex.Identity.Offline;

/// <summary>
/// The authenticated user as cached for offline use.
/// </summary>
public class OfflineAuthState
{
    public string UserId { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? AvatarUrl { get; set; }
    public List<string> Roles { get; set; } = new();
    public List<string> Groups { get; set; } = new();
    public List<string> Permissions { get; set; } = new();
    public Dictionary<string, string> Claims { get; set; } = new();
    public Dictionary<string, List<string>> ClientRoles { get; set; } = new();
    public DateTimeOffset CachedAt { get; set; }
    public DateTimeOffset? LastVerifiedAt { get; set; }
    public string? TokenHash { get; set; }

    /// <summary>
    /// Whether the grace period, counted from the last verification (or the caching), has not run out.
    /// </summary>
    public bool IsWithinGracePeriod(TimeSpan gracePeriod) => GetGracePeriodRemaining(gracePeriod) > TimeSpan.Zero;

    /// <summary>
    /// Time left in the grace period; zero once it has run out.
    /// </summary>
    public TimeSpan? GetGracePeriodRemaining(TimeSpan gracePeriod)
    {
        var remaining = (LastVerifiedAt ?? CachedAt) + gracePeriod - DateTimeOffset.UtcNow;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}
