/*
 * Keeps identity values as camelCase JSON in the browser's sessionStorage through JS interop,
 * under keys carrying the brinorex_identity_ prefix. Every method catches all exceptions, logs
 * them to the console and returns default or does nothing, so callers see a failure the same as a
 * missing value.
 */
using System.Text.Json;
using Microsoft.JSInterop;

namespace BrinoRex.Identity.Storage;

/// <summary>
/// SessionStorage-based identity storage. Data is cleared when the browser tab closes.
/// </summary>
public class SessionStorageIdentityStorage : IIdentityStorage
{
    private readonly IJSRuntime _jsRuntime;
    private readonly JsonSerializerOptions _jsonOptions;
    private const string PREFIX = "brinorex_identity_";

    public SessionStorageIdentityStorage(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
    }

    public async ValueTask<T?> GetAsync<T>(string key)
    {
        try
        {
            var json = await _jsRuntime.InvokeAsync<string?>("sessionStorage.getItem", $"{PREFIX}{key}");
            // A missing item and an empty string both return default(T) without deserializing.
            if (string.IsNullOrEmpty(json))
                return default;

            return JsonSerializer.Deserialize<T>(json, _jsonOptions);
        }
        catch (Exception ex)
        {
            // JSON that cannot be read as T also lands here and returns default.
            Console.WriteLine($"[BrinoRex.Identity] SessionStorage get error for '{key}': {ex.Message}");
            return default;
        }
    }

    public async ValueTask SetAsync<T>(string key, T value)
    {
        try
        {
            var json = JsonSerializer.Serialize(value, _jsonOptions);
            await _jsRuntime.InvokeVoidAsync("sessionStorage.setItem", $"{PREFIX}{key}", json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] SessionStorage set error for '{key}': {ex.Message}");
        }
    }

    public async ValueTask RemoveAsync(string key)
    {
        try
        {
            await _jsRuntime.InvokeVoidAsync("sessionStorage.removeItem", $"{PREFIX}{key}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] SessionStorage remove error for '{key}': {ex.Message}");
        }
    }

    public async ValueTask ClearAllAsync()
    {
        try
        {
            // The key list is built in JavaScript and returned as a JSON string; only keys with
            // this class's prefix are listed, so other sessionStorage entries survive.
            var keys = JsonSerializer.Deserialize<string[]>(
                await _jsRuntime.InvokeAsync<string>("eval", $"JSON.stringify(Object.keys(sessionStorage).filter(k => k.startsWith('{PREFIX}')))")
            ) ?? Array.Empty<string>();

            // Listed keys already carry the prefix, so they are removed as they are.
            foreach (var key in keys)
                await _jsRuntime.InvokeVoidAsync("sessionStorage.removeItem", key);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] SessionStorage clear error: {ex.Message}");
        }
    }
}
