/*
 * Stores identity values in localStorage as base64 AES ciphertext, with a 32-byte key kept in
 * sessionStorage and cached on the instance. SetAsync serializes to camelCase JSON, encrypts with
 * a fresh random IV and stores the IV followed by the ciphertext; GetAsync reverses those steps. A
 * payload that fails to decrypt, for example after the session key has been lost, reads as
 * default. Every public method catches and logs its own errors.
 */
using Microsoft.JSInterop;
using BrinoRex.Core.Storage;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace BrinoRex.Identity.Storage;

/// <summary>
/// Browser storage with encryption.
/// Uses sessionStorage for a per-session encryption key and localStorage for encrypted data.
/// This provides better hygiene by encrypting data at rest.
/// 
/// Note: This is NOT as secure as BFF pattern or HttpOnly cookies, but it's better than
/// plain LocalStorage for tokens. Consider migrating to BFF for production use.
/// </summary>
public class ProtectedBrowserStorageIdentityStorage : IIdentityStorage
{
    /// <summary>
    /// This prefix begins with the "brinorex_identity_" that LocalStorageIdentityStorage filters
    /// on, so that class's ClearAllAsync also removes these entries.
    /// </summary>
    private const string PREFIX = "brinorex_identity_protected_";
    /// <summary>
    /// sessionStorage lasts only for the browser session, so a new session creates a new key, and
    /// entries written earlier no longer decrypt.
    /// </summary>
    private const string KEY_STORAGE_KEY = "__brinorex_dek__"; // Data Encryption Key in sessionStorage
    private readonly IJSRuntime _jsRuntime;
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// Shared by every encryption and decryption on this instance; once set, it is returned without
    /// any further interop.
    /// </summary>
    private byte[]? _encryptionKey;
    
    public ProtectedBrowserStorageIdentityStorage(IJSRuntime jsRuntime)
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
            var encryptedJson = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", PREFIX + key);
            
            if (string.IsNullOrEmpty(encryptedJson))
                return default;
            
            // DecryptAsync returns null on a cryptographic failure, so an entry written under
            // another key reads as default here instead of throwing.
            var decryptedJson = await DecryptAsync(encryptedJson);
            if (string.IsNullOrEmpty(decryptedJson))
                return default;
                
            return JsonSerializer.Deserialize<T>(decryptedJson, _jsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] ProtectedBrowserStorage get error for '{key}': {ex.Message}");
            return default;
        }
    }
    
    public async ValueTask SetAsync<T>(string key, T value)
    {
        try
        {
            var json = JsonSerializer.Serialize(value, _jsonOptions);
            // A new IV for every call means storing the same value twice produces different stored
            // text.
            var encryptedJson = await EncryptAsync(json);
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", PREFIX + key, encryptedJson);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] ProtectedBrowserStorage set error for '{key}': {ex.Message}");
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
            Console.WriteLine($"[BrinoRex.Identity] ProtectedBrowserStorage remove error for '{key}': {ex.Message}");
        }
    }
    
    public async ValueTask ClearAllAsync()
    {
        try
        {
            // Clear localStorage items
            var keysJson = await _jsRuntime.InvokeAsync<string>(
                "eval", 
                "JSON.stringify(Object.keys(localStorage).filter(k => k.startsWith('brinorex_identity_protected_')))");
            
            var keys = JsonSerializer.Deserialize<string[]>(keysJson) ?? [];
            
            foreach (var key in keys)
            {
                await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", key);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] ProtectedBrowserStorage clear error: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Get or create a Data Encryption Key stored in sessionStorage
    /// </summary>
    private async Task<byte[]> GetOrCreateEncryptionKeyAsync()
    {
        if (_encryptionKey != null)
            return _encryptionKey;
        
        try
        {
            // Try to load from sessionStorage
            var storedKey = await _jsRuntime.InvokeAsync<string?>("sessionStorage.getItem", KEY_STORAGE_KEY);
            // Another call may have loaded or created the key while this one waited
            if (_encryptionKey != null)
                return _encryptionKey;
            
            // A stored key that is not valid base64 throws FormatException, which the catch below
            // turns into an in-memory key.
            if (!string.IsNullOrEmpty(storedKey))
            {
                _encryptionKey = Convert.FromBase64String(storedKey);
                return _encryptionKey;
            }
            
            // Generate new key and store in sessionStorage
            _encryptionKey = new byte[32]; // AES-256
            RandomNumberGenerator.Fill(_encryptionKey);
            
            // The key is cached before this write, so if the write throws, the catch replaces it
            // with another random key kept only in memory, and values encrypted with that key can
            // be decrypted only by this instance.
            await _jsRuntime.InvokeVoidAsync(
                "sessionStorage.setItem", 
                KEY_STORAGE_KEY, 
                Convert.ToBase64String(_encryptionKey));
            
            return _encryptionKey;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex.Identity] Failed to get/create encryption key: {ex.Message}");
            // Fall back to a random key held only in memory for this instance
            _encryptionKey = RandomNumberGenerator.GetBytes(32); // AES-256
            return _encryptionKey;
        }
    }
    
    private async Task<string> EncryptAsync(string plainText)
    {
        var key = await GetOrCreateEncryptionKeyAsync();
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        
        using var aes = Aes.Create();
        // A 32-byte key selects AES-256.
        aes.Key = key;
        // Aes defaults to CBC mode, so this is a random 16-byte IV.
        aes.GenerateIV();
        
        using var encryptor = aes.CreateEncryptor();
        // The default PKCS7 padding rounds up to whole blocks: a 20-byte plaintext gives 32 bytes
        // of ciphertext, so the payload is 16 + 32 = 48 bytes before base64.
        var encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        
        // Combine IV + encrypted data
        var combined = new byte[aes.IV.Length + encryptedBytes.Length];
        Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
        Buffer.BlockCopy(encryptedBytes, 0, combined, aes.IV.Length, encryptedBytes.Length);
        
        return Convert.ToBase64String(combined);
    }
    
    private async Task<string?> DecryptAsync(string encryptedBase64)
    {
        try
        {
            var key = await GetOrCreateEncryptionKeyAsync();
            var combined = Convert.FromBase64String(encryptedBase64);
            
            using var aes = Aes.Create();
            aes.Key = key;
            
            // Extract IV (first block of the payload)
            var ivLength = aes.BlockSize / 8;
            // BlockSize is 128 bits, so ivLength is 16 and matches the IV that EncryptAsync puts
            // first.
            var iv = new byte[ivLength];
            // If the payload is shorter than 16 bytes, this copy throws ArgumentException, which
            // escapes DecryptAsync and is caught in GetAsync.
            Buffer.BlockCopy(combined, 0, iv, 0, ivLength);
            aes.IV = iv;
            
            // Extract encrypted data
            var encryptedBytes = new byte[combined.Length - ivLength];
            Buffer.BlockCopy(combined, ivLength, encryptedBytes, 0, encryptedBytes.Length);
            
            using var decryptor = aes.CreateDecryptor();
            // A wrong key usually fails the padding check here and throws CryptographicException.
            var decryptedBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
            
            return Encoding.UTF8.GetString(decryptedBytes);
        }
        catch (CryptographicException ex)
        {
            // Only cryptographic failures become null; invalid base64 throws FormatException,
            // which the caller's catch handles.
            Console.WriteLine($"[BrinoRex.Identity] Decryption failed (key may have changed): {ex.Message}");
            return null;
        }
    }
}
