/*
 * Persists admin server configurations and the user's last selections in browser localStorage
 * through JS interop, keeping an in-memory copy of the server list. GetServersAsync is the single
 * read path for servers: it loads and deserializes the stored JSON, merges in the preconfigured
 * servers once per instance, and caches the result. Every method that changes servers reads
 * through it, edits that cached list in place, and writes it back via SaveServersAsync, which also
 * refreshes the cache. The last selected server and each server's last realm live under separate
 * keys and are read straight from storage without the cache.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.JSInterop;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Services
{
    /// <summary>
    /// Browser local storage implementation of IAdminConfigStorage
    /// Stores server configurations in localStorage with JSON serialization
    /// </summary>
    public class BrowserAdminConfigStorage : IAdminConfigStorage
    {
        /// <summary>
        /// Holds the JSON array of all servers; the other keys each hold a single string.
        /// </summary>
        private const string STORAGE_KEY = "brinorex_admin_servers";
        private const string LAST_SERVER_KEY = "brinorex_admin_last_server";
        /// <summary>
        /// A realm key is this prefix followed by the server Id, so each server remembers its own
        /// realm independently.
        /// </summary>
        private const string LAST_REALM_PREFIX = "brinorex_admin_last_realm_";
        private const string SEEDED_KEY = "brinorex_admin_seeded";

        private readonly IJSRuntime _jsRuntime;
        private readonly JsonSerializerOptions _jsonOptions;
        private readonly List<AdminServer> _preconfiguredServers;
        /// <summary>
        /// Callers of GetServersAsync receive this same list instance, so edits made through it are
        /// seen by later reads until InvalidateCache runs.
        /// </summary>
        private List<AdminServer>? _cachedServers;
        private bool _cacheValid;
        /// <summary>
        /// Keeps the preconfigured merge to at most one run per instance; InvalidateCache does not
        /// reset it.
        /// </summary>
        private bool _seedingChecked;

        public BrowserAdminConfigStorage(IJSRuntime jsRuntime, List<AdminServer>? preconfiguredServers = null)
        {
            _jsRuntime = jsRuntime;
            // A null argument becomes an empty list, which makes the Count > 0 guard in
            // GetServersAsync skip the merge entirely.
            _preconfiguredServers = preconfiguredServers ?? [];
            // The camelCase policy matters beyond style: SerializeWithoutCredentials removes
            // properties by their camelCase names ("auth", "password", "clientSecret", "token"),
            // so another naming policy would leave those values in the stored JSON.
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false
            };
        }

        /// <summary>
        /// Get all configured servers
        /// </summary>
        public async Task<List<AdminServer>> GetServersAsync()
        {
            // Both flags must hold; then the cached list is returned without any interop call.
            if (_cacheValid && _cachedServers != null)
            {
                return _cachedServers;
            }

            try
            {
                var json = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", STORAGE_KEY);

                List<AdminServer> servers;
                // A missing key (getItem gives null) or an empty string yields an empty list;
                // stored JSON "null" deserializes to null and also falls back to an empty list.
                if (string.IsNullOrEmpty(json))
                {
                    servers = [];
                }
                else
                {
                    servers = JsonSerializer.Deserialize<List<AdminServer>>(json, _jsonOptions) ?? [];
                }

                // Check if preconfigured servers need to be added or updated
                if (!_seedingChecked && _preconfiguredServers.Count > 0)
                {
                    _seedingChecked = true;
                    var needsSave = false;

                    foreach (var preconfigured in _preconfiguredServers)
                    {
                        var existing = servers.FirstOrDefault(s => s.Id == preconfigured.Id);
                        if (existing == null)
                        {
                            // Server doesn't exist, add it
                            preconfigured.AddedAt = DateTime.UtcNow;
                            // The preconfigured object itself is added, not a copy, after its
                            // AddedAt is stamped with the current UTC time.
                            servers.Add(preconfigured);
                            needsSave = true;
                            Console.WriteLine($"[BrinoRex.Identity.Admin] Added preconfigured server: {preconfigured.Name}");
                        }
                        else if (existing.BaseUrl != preconfigured.BaseUrl ||
                                 existing.Name != preconfigured.Name ||
                                 existing.DefaultRealm != preconfigured.DefaultRealm ||
                                 existing.ProxyUrl != preconfigured.ProxyUrl ||
                                 !AreAuthConfigsEquivalent(existing.Auth, preconfigured.Auth))
                        {
                            // Update existing server with new config from preconfigured
                            existing.BaseUrl = preconfigured.BaseUrl;
                            existing.Name = preconfigured.Name;
                            existing.DefaultRealm = preconfigured.DefaultRealm;
                            existing.ProxyUrl = preconfigured.ProxyUrl;
                            // The auth settings are cloned rather than shared, so later edits to
                            // the stored entry's Auth do not reach the preconfigured definition.
                            existing.Auth = CloneAuthConfig(preconfigured.Auth);
                            needsSave = true;
                            Console.WriteLine($"[BrinoRex.Identity.Admin] Updated preconfigured server: {preconfigured.Name} -> {preconfigured.BaseUrl}");
                        }
                    }

                    // Remove managed preconfigured entries that are no longer defined in configuration.
                    // This prevents stale localStorage entries from reappearing after config changes.
                    var preconfiguredIds = _preconfiguredServers.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
                    // Only Ids starting with one of the managed prefixes can be removed, so
                    // user-added servers survive: a stored "mock-old" that is no longer configured
                    // is dropped, while a stored "myserver" is kept.
                    var removedCount = servers.RemoveAll(s => IsManagedPreconfiguredServerId(s.Id) && !preconfiguredIds.Contains(s.Id));
                    if (removedCount > 0)
                    {
                        needsSave = true;
                    }

                    // Ensure configured default server is persisted even if storage already had entries.
                    var configuredDefault = _preconfiguredServers.FirstOrDefault(s => s.IsDefault);
                    if (configuredDefault != null)
                    {
                        var currentDefault = servers.FirstOrDefault(s => s.IsDefault);
                        // Rewriting IsDefault on every entry leaves only entries with the
                        // configured default's Id marked, even when storage had another server or
                        // none flagged.
                        if (currentDefault == null || currentDefault.Id != configuredDefault.Id)
                        {
                            foreach (var server in servers)
                            {
                                server.IsDefault = server.Id == configuredDefault.Id;
                            }
                            needsSave = true;
                            Console.WriteLine($"[BrinoRex.Identity.Admin] Set default server to: {configuredDefault.Name}");
                        }
                    }

                    // Save if any servers were added or updated
                    if (needsSave)
                    {
                        // This write also sets the cache; the assignments below then set it again
                        // to the same list.
                        await SaveServersAsync(servers);
                    }
                }

                _cachedServers = servers;
                _cacheValid = true;
                return _cachedServers;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to get servers from storage: {ex.Message}");
                // Rethrown after logging, so interop or JSON failures reach the caller and the
                // cache flags stay as they were.
                throw;
            }
        }

        /// <summary>
        /// Null, empty or whitespace Ids return false, so such entries are never removed by the
        /// cleanup above.
        /// </summary>
        private static bool IsManagedPreconfiguredServerId(string? serverId)
        {
            if (string.IsNullOrWhiteSpace(serverId))
            {
                return false;
            }

            return serverId.StartsWith("keycloak-", StringComparison.Ordinal)
                || serverId.StartsWith("sharedprofile-", StringComparison.Ordinal)
                || serverId.StartsWith("dataserver-", StringComparison.Ordinal)
                || serverId.StartsWith("nextuiapp-", StringComparison.Ordinal)
                || serverId.StartsWith("mock-", StringComparison.Ordinal);
        }

        /// <summary>
        /// A null config is replaced by a default AuthConfig before comparing, so null and an
        /// all-default config count as equal; string fields compare ordinally, so case differences
        /// count as changes.
        /// </summary>
        private static bool AreAuthConfigsEquivalent(AuthConfig? left, AuthConfig? right)
        {
            left ??= new AuthConfig();
            right ??= new AuthConfig();

            return left.Method == right.Method
                && string.Equals(left.Token, right.Token, StringComparison.Ordinal)
                && string.Equals(left.Username, right.Username, StringComparison.Ordinal)
                && string.Equals(left.Password, right.Password, StringComparison.Ordinal)
                && string.Equals(left.ClientId, right.ClientId, StringComparison.Ordinal)
                && string.Equals(left.ClientSecret, right.ClientSecret, StringComparison.Ordinal)
                && string.Equals(left.Realm, right.Realm, StringComparison.Ordinal);
        }

        /// <summary>
        /// A null input yields a default AuthConfig, so the result is never null.
        /// </summary>
        private static AuthConfig CloneAuthConfig(AuthConfig? auth)
        {
            auth ??= new AuthConfig();
            return new AuthConfig
            {
                Method = auth.Method,
                Token = auth.Token,
                Username = auth.Username,
                Password = auth.Password,
                ClientId = auth.ClientId,
                ClientSecret = auth.ClientSecret,
                Realm = auth.Realm
            };
        }

        /// <summary>
        /// Add or update a server configuration
        /// </summary>
        public async Task SaveServerAsync(AdminServer server)
        {
            try
            {
                var servers = await GetServersAsync();
                // Replacing by index keeps the server's position in the list; a server with a new
                // Id is appended at the end.
                var index = servers.FindIndex(s => s.Id == server.Id);

                if (index >= 0)
                {
                    servers[index] = server;
                }
                else
                {
                    servers.Add(server);
                }

                await SaveServersAsync(servers);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to save server: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Remove a server configuration
        /// </summary>
        public async Task DeleteServerAsync(string serverId)
        {
            try
            {
                var servers = await GetServersAsync();
                // Removes every entry with this Id; when nothing matches, nothing is written and
                // no related keys are touched.
                var removed = servers.RemoveAll(s => s.Id == serverId);

                if (removed > 0)
                {
                    // The list is saved first, then the server's realm key is removed, and the
                    // last-selected key is cleared only if it named this server, so a selection of
                    // another server is left alone.
                    await SaveServersAsync(servers);

                    // Also remove last selected realm for this server
                    await RemoveItemAsync(LAST_REALM_PREFIX + serverId);

                    // Clear last selected server if it was the deleted one
                    var lastServerId = await GetLastSelectedServerIdAsync();
                    if (lastServerId == serverId)
                    {
                        await SetLastSelectedServerIdAsync(null);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to delete server: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Get the default server (marked with IsDefault = true)
        /// </summary>
        public async Task<AdminServer?> GetDefaultServerAsync()
        {
            var servers = await GetServersAsync();
            // When several servers are flagged, the first in list order wins; when none is, the
            // result is null.
            return servers.FirstOrDefault(s => s.IsDefault);
        }

        /// <summary>
        /// Set the default server
        /// </summary>
        public async Task SetDefaultServerAsync(string serverId)
        {
            try
            {
                var servers = await GetServersAsync();

                // An Id matching no server clears the flag on every server, and the list is still
                // saved.
                foreach (var server in servers)
                {
                    server.IsDefault = server.Id == serverId;
                }

                await SaveServersAsync(servers);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to set default server: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Get a server by ID
        /// </summary>
        public async Task<AdminServer?> GetServerAsync(string serverId)
        {
            var servers = await GetServersAsync();
            return servers.FirstOrDefault(s => s.Id == serverId);
        }

        /// <summary>
        /// Get the last selected server ID
        /// </summary>
        public async Task<string?> GetLastSelectedServerIdAsync()
        {
            try
            {
                // Failures are logged and turned into null, so callers treat a failed read the
                // same as having no saved selection.
                return await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", LAST_SERVER_KEY);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to get last selected server: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Set the last selected server ID
        /// </summary>
        public async Task SetLastSelectedServerIdAsync(string? serverId)
        {
            try
            {
                // Null or empty removes the key rather than storing an empty string, so a later
                // read returns null.
                if (string.IsNullOrEmpty(serverId))
                {
                    await RemoveItemAsync(LAST_SERVER_KEY);
                }
                else
                {
                    await _jsRuntime.InvokeVoidAsync("localStorage.setItem", LAST_SERVER_KEY, serverId);
                }
            }
            catch (Exception ex)
            {
                // Failures here are only logged, unlike the server-list writes, which rethrow.
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to set last selected server: {ex.Message}");
            }
        }

        /// <summary>
        /// Get the last selected realm for a specific server
        /// </summary>
        public async Task<string?> GetLastSelectedRealmAsync(string serverId)
        {
            try
            {
                return await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", LAST_REALM_PREFIX + serverId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to get last selected realm: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Set the last selected realm for a specific server
        /// </summary>
        public async Task SetLastSelectedRealmAsync(string serverId, string? realm)
        {
            try
            {
                var key = LAST_REALM_PREFIX + serverId;
                // An empty or null realm removes the per-server key, matching how the server
                // selection is cleared.
                if (string.IsNullOrEmpty(realm))
                {
                    await RemoveItemAsync(key);
                }
                else
                {
                    await _jsRuntime.InvokeVoidAsync("localStorage.setItem", key, realm);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BrinoRex.Identity.Admin] Failed to set last selected realm: {ex.Message}");
            }
        }

        /// <summary>
        /// Invalidate the cached servers list
        /// </summary>
        public void InvalidateCache()
        {
            // Only the cache is dropped; because _seedingChecked stays set, the next load reads
            // storage without running the preconfigured merge again.
            _cacheValid = false;
            _cachedServers = null;
        }

        private async Task SaveServersAsync(List<AdminServer> servers)
        {
            var json = SerializeWithoutCredentials(servers, _jsonOptions);
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", STORAGE_KEY, json);
            // The cache is updated only after the localStorage write returns, so a throwing
            // interop call leaves the previous cache in place. The cached list keeps the
            // credentials that the stored JSON omits.
            _cachedServers = servers;
            _cacheValid = true;
        }

        /// <summary>
        /// Serializes servers for localStorage without their credentials (password, client secret, token):
        /// any script on the origin can read localStorage, so credentials stay in memory for the session only.
        /// </summary>
        internal static string SerializeWithoutCredentials(List<AdminServer> servers, JsonSerializerOptions jsonOptions)
        {
            // Serializing to a JsonNode array allows properties to be removed per element before
            // writing; a null element or an element without an "auth" object gives a null here and
            // is skipped by the null-conditional calls.
            var nodes = JsonSerializer.SerializeToNode(servers, jsonOptions)!.AsArray();
            foreach (var auth in nodes.Select(node => node?["auth"] as JsonObject))
            {
                auth?.Remove("password");
                auth?.Remove("clientSecret");
                auth?.Remove("token");
            }
            return nodes.ToJsonString(jsonOptions);
        }

        /// <summary>
        /// Used for both the last-server and per-server realm keys; exceptions propagate to the
        /// calling method's own handler.
        /// </summary>
        private async Task RemoveItemAsync(string key)
        {
            await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", key);
        }
    }
}
