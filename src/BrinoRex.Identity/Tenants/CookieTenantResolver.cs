/*
 * Reads, writes and clears a tenant cookie in the browser by calling eval on document.cookie
 * through JS interop. Resolving parses the whole cookie string and returns the configured cookie's
 * value, or null when it is missing, empty or the call fails. The setter escapes the value and the
 * parser unescapes it, so the two round-trip. Interop failures are caught in every method:
 * InvalidOperationException silently, anything else logged to the console.
 */
using Microsoft.JSInterop;

namespace BrinoRex.Identity.Tenants;

/// <summary>
/// Resolves tenant ID from HTTP cookies.
/// Best for web scenarios with server-side session management.
/// </summary>
public class CookieTenantResolver : ITenantResolver
{
    private readonly IJSRuntime _jsRuntime;
    private readonly string _cookieName;

    /// <summary>
    /// Default cookie name for tenant ID.
    /// </summary>
    public const string DefaultCookieName = "X-Tenant-ID";

    public CookieTenantResolver(IJSRuntime jsRuntime, string cookieName = DefaultCookieName)
    {
        _jsRuntime = jsRuntime;
        _cookieName = cookieName;
    }

    /// <inheritdoc />
    public int Priority => 30;

    /// <inheritdoc />
    public async Task<string?> ResolveTenantIdAsync()
    {
        try
        {
            // document.cookie returns every script-visible cookie for the page as one "a=1; b=2"
            // string.
            var cookies = await _jsRuntime.InvokeAsync<string>("eval", "document.cookie");
            if (string.IsNullOrEmpty(cookies))
                return null;

            var cookieDict = ParseCookies(cookies);
            // An empty value, such as the one ClearTenantCookieAsync leaves, counts as no tenant.
            if (cookieDict.TryGetValue(_cookieName, out var tenantId) && !string.IsNullOrEmpty(tenantId))
            {
                return tenantId;
            }
        }
        catch (InvalidOperationException)
        {
            // JSRuntime not available (server-side prerendering)
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] Cookie resolver error: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Sets the tenant ID in a cookie (for server-side synchronization).
    /// </summary>
    public async Task SetTenantCookieAsync(string tenantId, int days = 30)
    {
        try
        {
            // "R" gives the RFC 1123 date form that the expires attribute expects; zero or
            // negative days put expiry at or before now.
            var expires = DateTime.UtcNow.AddDays(days).ToString("R");
            var cookieValue = $"{_cookieName}={Uri.EscapeDataString(tenantId)}; expires={expires}; path=/; SameSite=Lax";
            await _jsRuntime.InvokeVoidAsync("eval", $"document.cookie = '{cookieValue}'");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] Cookie set error: {ex.Message}");
        }
    }

    /// <summary>
    /// Clears the tenant cookie (for logout).
    /// </summary>
    public async Task ClearTenantCookieAsync()
    {
        try
        {
            var expires = "Thu, 01 Jan 1970 00:00:00 GMT";
            // The past expiry makes the browser drop the cookie, and path=/ matches the path used
            // when setting it.
            var cookieValue = $"{_cookieName}=; expires={expires}; path=/";
            await _jsRuntime.InvokeVoidAsync("eval", $"document.cookie = '{cookieValue}'");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] Cookie clear error: {ex.Message}");
        }
    }

    private static Dictionary<string, string> ParseCookies(string cookieString)
    {
        // Names compare ignoring case, so "x-tenant-id" matches the default name.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(cookieString))
            return result;

        var pairs = cookieString.Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            var trimmed = pair.Trim();
            var equalIndex = trimmed.IndexOf('=');
            // Skips pieces with no '=' or an empty name; splitting at the first '=' keeps later
            // ones in the value, e.g. "a=b=c" gives a → "b=c".
            if (equalIndex > 0)
            {
                var name = trimmed[..equalIndex].Trim();
                var value = Uri.UnescapeDataString(trimmed[(equalIndex + 1)..].Trim());
                // A repeated name keeps its last value.
                result[name] = value;
            }
        }

        return result;
    }
}
