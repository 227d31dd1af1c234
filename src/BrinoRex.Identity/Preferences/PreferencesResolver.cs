namespace BrinoRex.Identity.Preferences;

/// <summary>
/// Static utility for scope path resolution. Used by both UserPreferencesService and AppPreferencesService.
/// Provides methods for hierarchical path traversal and preference record merging.
/// </summary>
public static class PreferencesResolver
{
    /// <summary>
    /// Returns all ancestor paths of the given scope path, ordered from the path itself up to root.
    /// Example: GetAncestorPaths("/devtools/ide") returns ["/devtools/ide", "/devtools", "/"]
    /// </summary>
    /// <param name="scopePath">The scope path to resolve.</param>
    /// <returns>Ordered list from most specific to root.</returns>
    public static List<string> GetAncestorPaths(string? scopePath)
    {
        var paths = new List<string>();

        // Null or empty input yields just the root, without normalizing.
        if (string.IsNullOrEmpty(scopePath))
        {
            paths.Add("/");
            return paths;
        }

        scopePath = NormalizePath(scopePath);

        var current = scopePath;
        // Root is never added inside the loop, so the check below appends it exactly once, last.
        // Example: "/DevTools/IDE/" normalizes to "/devtools/ide" and yields ["/devtools/ide",
        // "/devtools", "/"].
        while (!string.IsNullOrEmpty(current) && current != "/")
        {
            paths.Add(current);
            var lastSlash = current.LastIndexOf('/');
            // For a top-level path such as "/devtools" the last slash is at index 0, so the parent
            // is root.
            current = lastSlash > 0 ? current[..lastSlash] : "/";
        }

        if (!paths.Contains("/"))
        {
            paths.Add("/");
        }

        return paths;
    }

    /// <summary>
    /// Normalizes a scope path to a consistent format.
    /// </summary>
    /// <param name="path">The path to normalize.</param>
    /// <returns>Normalized path starting with '/' with no trailing slash (except root).</returns>
    public static string NormalizePath(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "/";
        }

        if (!path.StartsWith("/"))
        {
            path = "/" + path;
        }

        // Only one trailing slash is removed, and root stays "/".
        if (path.Length > 1 && path.EndsWith("/"))
        {
            path = path[..^1];
        }

        // Lowercasing makes every path comparison in this class case-insensitive.
        return path.ToLowerInvariant();
    }

    /// <summary>
    /// Merges a sequence of preference records from root to target into a single resolved preference.
    /// </summary>
    /// <param name="records">Preference records ordered from root to target (root first).</param>
    /// <param name="options">Preference options containing default values.</param>
    /// <returns>The fully merged preference values.</returns>
    public static ResolvedPreferences Merge(
        IEnumerable<UserPreferences> records,
        PreferencesOptions options)
    {
        var result = new ResolvedPreferences
        {
            ThemePreference = options.DefaultTheme,
            PreferredLanguage = options.DefaultLanguage,
        };

        // Records must arrive root first so that more specific scopes override earlier ones. A
        // null value keeps the inherited one. Custom fields merge key by key, with the last write
        // winning. With no records, the result holds the option defaults and an empty
        // ResolvedFrom.
        foreach (var record in records)
        {
            result.ResolvedFrom.Add(record.ScopePath);

            if (record.ThemePreference != null)
            {
                result.ThemePreference = record.ThemePreference;
            }

            if (record.PreferredLanguage != null)
            {
                result.PreferredLanguage = record.PreferredLanguage;
            }

            foreach (var (key, value) in record.CustomFields)
            {
                result.CustomFields[key] = value;
            }
        }

        return result;
    }

    /// <summary>
    /// Gets the parent path of the given path.
    /// Returns null for root path.
    /// </summary>
    public static string? GetParentPath(string? scopePath)
    {
        scopePath = NormalizePath(scopePath ?? "/");
        if (scopePath == "/")
        {
            return null;
        }

        var lastSlash = scopePath.LastIndexOf('/');
        return lastSlash > 0 ? scopePath[..lastSlash] : "/";
    }

    /// <summary>
    /// Gets the display name (last path segment) of the given scope path.
    /// </summary>
    public static string GetScopeName(string? scopePath)
    {
        scopePath = NormalizePath(scopePath ?? "/");
        if (scopePath == "/")
        {
            return "/";
        }

        var lastSlash = scopePath.LastIndexOf('/');
        // "/devtools/ide" gives "ide".
        return scopePath[(lastSlash + 1)..];
    }

    /// <summary>
    /// Checks if one scope path is an ancestor of another.
    /// </summary>
    public static bool IsAncestorOf(string? ancestorPath, string descendantPath)
    {
        ancestorPath = NormalizePath(ancestorPath ?? "/");
        descendantPath = NormalizePath(descendantPath);

        if (ancestorPath == "/")
        {
            return true;
        }

        // The appended slash stops "/dev" from matching "/devtools". A path also counts as its own
        // ancestor.
        return descendantPath.StartsWith(ancestorPath + "/") || descendantPath == ancestorPath;
    }
}
