namespace BrinoRex.Identity.Preferences;

/// <summary>
/// Theme preference value constants.
/// </summary>
public static class ThemeValues
{
    /// <summary>Light theme.</summary>
    public const string Light = "light";

    /// <summary>Dark theme.</summary>
    public const string Dark = "dark";

    /// <summary>System preference (follow OS).</summary>
    public const string System = "system";
}
