/*
 * Takes the tenant ID from the first capture group of a regex matched against the current page's
 * path. The regex comes from options.PathPattern, or a default that accepts tenants, org or t as
 * the first segment, and it is built once in the constructor. For example "/t/acme/dashboard"
 * gives "acme", while "/app/t/acme" fails because the pattern is anchored at the start.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Identity.Tenants;

/// <summary>
/// Resolves tenant ID from URL path segments.
/// Example: /tenants/{tenant-id}/dashboard or /t/{tenant-id}/...
/// </summary>
public class PathSegmentTenantResolver : ITenantResolver
{
    private readonly NavigationManager _navigation;
    private readonly MultiTenantOptions _options;
    private readonly Regex _pathPattern;

    public PathSegmentTenantResolver(NavigationManager navigation, MultiTenantOptions options)
    {
        _navigation = navigation;
        _options = options;
        
        // Build regex pattern from options
        // Default: ^/(?:tenants|org|t)/([^/]+)
        var pattern = options.PathPattern ?? @"^/(?:tenants|org|t)/([^/]+)";
        _pathPattern = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    /// <inheritdoc />
    public int Priority => 20;

    /// <inheritdoc />
    public Task<string?> ResolveTenantIdAsync()
    {
        try
        {
            var uri = new Uri(_navigation.Uri);
            // AbsolutePath excludes query and fragment and stays percent-encoded, so "/t/a%20b"
            // yields "a%20b".
            var path = uri.AbsolutePath;
            var match = _pathPattern.Match(path);

            // Group 0 is the whole match, so a pattern without a capture group fails this check
            // and gives null.
            if (match.Success && match.Groups.Count > 1)
            {
                var tenantId = match.Groups[1].Value;
                if (!string.IsNullOrEmpty(tenantId))
                {
                    return Task.FromResult<string?>(tenantId);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] Path resolver error: {ex.Message}");
        }

        return Task.FromResult<string?>(null);
    }
}
