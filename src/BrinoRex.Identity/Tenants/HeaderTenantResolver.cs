/*
 * Finds a tenant ID already placed in the page by querying three sources in turn through JS
 * interop eval: a meta tag named after the lowercased header name, the window globals
 * __TENANT_ID__ or __tenantId__, and a data attribute on body or the html element. The first
 * non-empty value wins, and failures give null, with errors other than InvalidOperationException
 * logged. SetTenantMetaAsync writes the same meta tag that the first lookup reads, so a later
 * resolve returns what it set.
 */
using System.Text.Json;
using Microsoft.JSInterop;

namespace BrinoRex.Identity.Tenants;

/// <summary>
/// Resolves tenant ID from HTTP headers or meta tags.
/// Best for Blazor Server-side scenarios.
/// </summary>
public class HeaderTenantResolver : ITenantResolver
{
    private readonly IJSRuntime _jsRuntime;
    private readonly string _headerName;

    /// <summary>
    /// Default header name for tenant ID.
    /// </summary>
    public const string DefaultHeaderName = "X-Tenant-ID";

    public HeaderTenantResolver(IJSRuntime jsRuntime, string headerName = DefaultHeaderName)
    {
        _jsRuntime = jsRuntime;
        _headerName = headerName;
    }

    /// <inheritdoc />
    public int Priority => 15;

    /// <inheritdoc />
    public async Task<string?> ResolveTenantIdAsync()
    {
        try
        {
            // Try meta tag first
            var metaName = _headerName.ToLowerInvariant();
            // With the default name this queries meta[name="x-tenant-id"] and returns its content
            // attribute, or null when the tag is absent.
            var metaContent = await _jsRuntime.InvokeAsync<string?>("eval",
                $"(function() {{ var meta = document.querySelector('meta[name=\"{metaName}\"]'); return meta ? meta.getAttribute('content') : null; }})()");
            
            if (!string.IsNullOrEmpty(metaContent))
            {
                return metaContent;
            }

            // Try window global
            metaContent = await _jsRuntime.InvokeAsync<string?>("eval", "window.__TENANT_ID__ || window.__tenantId__ || null");
            // The script's || chain means __TENANT_ID__ wins when both globals are set, and an
            // empty global falls through to the next.
            if (!string.IsNullOrEmpty(metaContent))
            {
                return metaContent;
            }

            // Try data attribute
            var dataAttr = "data-" + _headerName.ToLowerInvariant().Replace("x-", "");
            // With the default name the attribute is data-tenant-id: "X-Tenant-ID" lowercases to
            // "x-tenant-id" and every "x-" is removed.
            metaContent = await _jsRuntime.InvokeAsync<string?>("eval",
                $"document.body?.getAttribute('{dataAttr}') || document.documentElement?.getAttribute('{dataAttr}') || null");
            
            if (!string.IsNullOrEmpty(metaContent))
            {
                return metaContent;
            }
        }
        catch (InvalidOperationException)
        {
            // JSRuntime not available
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] Header resolver error: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Sets a meta tag with the tenant ID (used by server-side rendering).
    /// </summary>
    public async Task SetTenantMetaAsync(string tenantId)
    {
        try
        {
            var metaName = _headerName.ToLowerInvariant();
            // Serializing gives a double-quoted, escaped string literal that is placed directly
            // into the script; null becomes an empty string.
            var tenantLiteral = JsonSerializer.Serialize(tenantId ?? "");
            // An existing meta tag is reused and only a missing one is appended to head, so
            // repeated calls update a single tag.
            var script = $@"
                (function() {{
                    var meta = document.querySelector('meta[name=""{metaName}""]');
                    if (!meta) {{
                        meta = document.createElement('meta');
                        meta.name = '{metaName}';
                        document.head.appendChild(meta);
                    }}
                    meta.content = {tenantLiteral};
                }})()";
            await _jsRuntime.InvokeVoidAsync("eval", script);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] Header meta set error: {ex.Message}");
        }
    }
}
