using System.Text.Json;
using Microsoft.JSInterop;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Services
{
    /// <summary>
    /// Browser local storage implementation of IServerConfigStorage
    /// Stores server configurations in localStorage with JSON serialization
    /// </summary>
    public class BrowserServerConfigStorage : IServerConfigStorage
    {
        /// <summary>
        /// The key under which the whole server list is stored as a single JSON array.
        /// </summary>
        private const string STORAGE_KEY = "brinorex_admin_servers";

        private readonly IJSRuntime _jsRuntime;
        private readonly JsonSerializerOptions _jsonOptions;
        private List<AdminServer>? _cachedServers;
        private bool _cacheValid;

        public BrowserServerConfigStorage(IJSRuntime jsRuntime)
        {
            _jsRuntime = jsRuntime;
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false
            };
        }

        /// <summary>
        /// Load all server configurations from localStorage
        /// </summary>
        public async Task<List<AdminServer>> LoadServersAsync()
        {
            // Returns a new list, so callers can add or remove entries without changing the cache.
            // Only InvalidateCache or a save replaces the cached list.
            if (_cacheValid && _cachedServers != null)
            {
                return [.. _cachedServers];
            }

            try
            {
                var json = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", STORAGE_KEY);

                // A missing key comes back as null. Caching the empty result means later loads
                // skip the JS interop call.
                if (string.IsNullOrEmpty(json))
                {
                    _cachedServers = [];
                    _cacheValid = true;
                    return [];
                }

                // A stored JSON "null" deserializes to null and is treated as an empty list.
                _cachedServers = JsonSerializer.Deserialize<List<AdminServer>>(json, _jsonOptions) ?? [];
                _cacheValid = true;

                return [.. _cachedServers];
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to load servers from storage: {ex.Message}");
                // Rethrown after logging. The cache is left as it was before the call.
                throw;
            }
        }

        /// <summary>
        /// Save all server configurations to localStorage
        /// </summary>
        public async Task SaveServersAsync(List<AdminServer> servers)
        {
            try
            {
                // The cache is updated only after setItem succeeds, so a failed write leaves the
                // previous cached list in place.
                var json = BrowserAdminConfigStorage.SerializeWithoutCredentials(servers, _jsonOptions);
                await _jsRuntime.InvokeVoidAsync("localStorage.setItem", STORAGE_KEY, json);

                // Caches the list exactly as passed in, not the serialized form, and copies it so
                // later changes to the caller's list do not reach the cache.
                _cachedServers = [.. servers];
                _cacheValid = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to save servers to storage: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Add a new server configuration
        /// </summary>
        public async Task AddServerAsync(AdminServer server)
        {
            try
            {
                var servers = await LoadServersAsync();

                // Ids must be unique. The duplicate error skips the logging filter below and
                // reaches the caller as is.
                if (servers.Any(s => s.Id == server.Id))
                {
                    throw new InvalidOperationException($"Server with ID '{server.Id}' already exists.");
                }

                servers.Add(server);
                await SaveServersAsync(servers);
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to add server: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Update an existing server configuration
        /// </summary>
        public async Task UpdateServerAsync(AdminServer server)
        {
            try
            {
                var servers = await LoadServersAsync();
                var index = servers.FindIndex(s => s.Id == server.Id);

                if (index < 0)
                {
                    throw new KeyNotFoundException($"Server with ID '{server.Id}' not found.");
                }

                servers[index] = server;
                await SaveServersAsync(servers);
            }
            catch (Exception ex) when (ex is not KeyNotFoundException)
            {
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to update server: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Remove a server configuration
        /// </summary>
        public async Task RemoveServerAsync(string serverId)
        {
            try
            {
                var servers = await LoadServersAsync();
                // Removes every entry with this Id. An unknown Id writes nothing and raises no
                // error.
                var removed = servers.RemoveAll(s => s.Id == serverId);

                if (removed > 0)
                {
                    await SaveServersAsync(servers);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to remove server: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Invalidate the cached servers list
        /// </summary>
        public void InvalidateCache()
        {
            _cacheValid = false;
            _cachedServers = null;
        }
    }
}
