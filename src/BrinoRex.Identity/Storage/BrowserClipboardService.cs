/*
 * Reads and writes the browser clipboard through JavaScript interop, turning any interop failure
 * into a null read or a write that is silently skipped, so callers never see an exception from
 * either method.
 */
using Microsoft.JSInterop;
using BrinoRex.Core.Services;

namespace BrinoRex.Identity.Storage;

public class BrowserClipboardService : IClipboardService
{
    private readonly IJSRuntime _jsRuntime;

    public BrowserClipboardService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    public async ValueTask<string?> GetTextAsync()
    {
        try
        {
            return await _jsRuntime.InvokeAsync<string>("navigator.clipboard.readText");
        }
        catch { return null; }
    }

    public async ValueTask SetTextAsync(string text)
    {
        try
        {
            await _jsRuntime.InvokeVoidAsync("navigator.clipboard.writeText", text);
        }
        catch { }
    }
}
