/*
 * Stores identity values as camelCase JSON in browser localStorage through JavaScript interop, and
 * prefixes each key so the entries can be found and cleared as a group. Every method catches its
 * own exceptions and writes a line to the console: a failed read returns default, and a failed
 * write, remove or clear is skipped without throwing.
 */
using Microsoft.JSInterop;
using BrinoRex.Core.Storage;
using System.Text.Json;

namespace BrinoRex.Identity.Storage;

/// <summary>
/// Browser LocalStorage implementation of identity storage.
/// Stores data as unencrypted JSON in browser LocalStorage.
/// 
/// WARNING: LocalStorage is accessible to any JavaScript running on the page.
/// Use ProtectedBrowserStorageIdentityStorage for secure token storage.
/// </summary>
public class LocalStorageIdentityStorage : IIdentityStorage
{
    /// <summary>
    /// ClearAllAsync repeats this literal in its JavaScript filter, so the two must change
    /// together.
    /// </summary>
    private const string PREFIX = "brinorex_identity_";
    private readonly IJSRuntime _jsRuntime;
    private readonly JsonSerializerOptions _jsonOptions;
    
    public LocalStorageIdentityStorage(IJSRuntime jsRuntime)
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
            var json = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", PREFIX + key);
            
            // localStorage.getItem returns null for a missing key, and an empty string is treated
            // the same way, so neither reaches the deserializer.
            if (string.IsNullOrEmpty(json))
                return default;
                
            return JsonSerializer.Deserialize<T>(json, _jsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] LocalStorage get error for '{key}': {ex.Message}");
            return default;
        }
    }
    
    public async ValueTask SetAsync<T>(string key, T value)
    {
        try
        {
            // For example, a property AccessToken is written as accessToken, and reads map it back
            // through the same camelCase policy.
            var json = JsonSerializer.Serialize(value, _jsonOptions);
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", PREFIX + key, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] LocalStorage set error for '{key}': {ex.Message}");
        }
    }
    
    public async ValueTask RemoveAsync(string key)
    {
        try
        {
            await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", PREFIX + key);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] LocalStorage remove error for '{key}': {ex.Message}");
        }
    }
    
    public async ValueTask ClearAllAsync()
    {
        try
        {
            // Get all keys that start with our prefix
            var keysJson = await _jsRuntime.InvokeAsync<string>(
                "eval", 
                "JSON.stringify(Object.keys(localStorage).filter(k => k.startsWith('brinorex_identity_')))");
                
            // The evaluated script returns a JSON array of the full prefixed keys, for example
            // ["brinorex_identity_user"]; a JSON null becomes an empty array.
            var keys = JsonSerializer.Deserialize<string[]>(keysJson) ?? [];
            
            foreach (var key in keys)
            {
                // The keys already carry the prefix, so PREFIX is not added again.
                await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", key);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] LocalStorage clear error: {ex.Message}");
        }
    }
}
