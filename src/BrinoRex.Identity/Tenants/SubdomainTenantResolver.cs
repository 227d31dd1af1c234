using Microsoft.AspNetCore.Components;

namespace BrinoRex.Identity.Tenants;

/// <summary>
/// Resolves tenant ID from subdomain.
/// Example: tenant-id.example.com → tenant-id
/// </summary>
public class SubdomainTenantResolver : ITenantResolver
{
    private readonly NavigationManager _navigation;
    private readonly MultiTenantOptions _options;

    public SubdomainTenantResolver(NavigationManager navigation, MultiTenantOptions options)
    {
        _navigation = navigation;
        _options = options;
    }

    /// <inheritdoc />
    public int Priority => 10;

    /// <inheritdoc />
    public Task<string?> ResolveTenantIdAsync()
    {
        try
        {
            var uri = new Uri(_navigation.Uri);
            var host = uri.Host;
            
            // Split host into parts
            var parts = host.Split('.');
            
            // Check if we have a subdomain (tenant.example.com)
            if (parts.Length >= 3 && uri.HostNameType == UriHostNameType.Dns)
            {
                var potentialTenantId = parts[0];
                
                // Check if it's a reserved subdomain
                if (!IsReservedSubdomain(potentialTenantId))
                {
                    return Task.FromResult<string?>(potentialTenantId);
                }
            }
            // Check for localhost with subdomain pattern (tenant.localhost)
            else if (parts.Length == 2 && parts[1].Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                var potentialTenantId = parts[0];
                // Rejects the host "localhost.localhost"; plain "localhost" has one part and
                // matches neither branch.
                if (!potentialTenantId.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                {
                    return Task.FromResult<string?>(potentialTenantId);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] Subdomain resolver error: {ex.Message}");
        }

        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// The list is rebuilt on every call and compared ignoring case, so "WWW" is reserved too.
    /// </summary>
    private static bool IsReservedSubdomain(string subdomain)
    {
        var reserved = new[] { 
            "www", "api", "admin", "app", "mail", "smtp", "pop", "imap", 
            "ftp", "cdn", "static", "assets", "images", "img", "files",
            "auth", "login", "sso", "oauth", "portal", "dashboard"
        };
        return reserved.Contains(subdomain, StringComparer.OrdinalIgnoreCase);
    }
}
