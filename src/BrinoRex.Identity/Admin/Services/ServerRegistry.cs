/*
 * Keeps the list of admin servers in the injected storage and raises ServersChanged after each
 * add, update, removal or change of default. It also probes servers with its own HTTP requests,
 * without going through admin providers. Each server type gets a request that succeeds for a plain
 * reachability check. SharedProfile and BrinoRexApp also count some authorization refusals as
 * success, with a requiresAuth flag. Authorization headers are built per request from the server's
 * auth settings, and for Password and ClientCredentials a fresh token is fetched from the realm's
 * token endpoint each time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Services;

/// <summary>
/// Manages the registry of admin servers.
/// </summary>
public class ServerRegistry : IServerRegistry
{
    private readonly IAdminConfigStorage _storage;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Raised after storage calls complete in the add, update, remove and set-default methods. It
    /// is not raised when a successful test saves LastConnectedAt.
    /// </summary>
    public event Action? ServersChanged;

    public ServerRegistry(IAdminConfigStorage storage, HttpClient httpClient)
    {
        _storage = storage;
        _httpClient = httpClient;
    }

    /// <summary>
    /// Gets all registered servers.
    /// </summary>
    public Task<List<AdminServer>> GetAllServersAsync() =>
        _storage.GetServersAsync();

    /// <summary>
    /// Gets a server by ID.
    /// </summary>
    public Task<AdminServer?> GetServerAsync(string serverId) =>
        _storage.GetServerAsync(serverId);

    /// <summary>
    /// Adds a new server.
    /// </summary>
    public async Task<AdminServer> AddServerAsync(AdminServer server)
    {
        // Only a missing or empty Id is replaced, with a GUID in "N" format (32 hex digits, no
        // hyphens). A caller-supplied Id is kept, so storage receives whatever duplicates the
        // caller passes.
        if (string.IsNullOrEmpty(server.Id))
        {
            server.Id = Guid.NewGuid().ToString("N");
        }
        // Overwrites any AddedAt the caller set.
        server.AddedAt = DateTime.UtcNow;

        // If this is the first server, make it default
        var existingServers = await _storage.GetServersAsync();
        // The first server ever added becomes the default. Later servers keep whatever IsDefault
        // value the caller set.
        if (existingServers.Count == 0)
        {
            server.IsDefault = true;
        }

        await _storage.SaveServerAsync(server);
        ServersChanged?.Invoke();
        return server;
    }

    /// <summary>
    /// Updates an existing server.
    /// </summary>
    public async Task UpdateServerAsync(AdminServer server)
    {
        // The existing record is only checked for presence. The incoming object is then saved
        // whole, so fields such as AddedAt come from the caller, not from the stored copy.
        var existing = await _storage.GetServerAsync(server.Id);
        if (existing == null)
        {
            throw new InvalidOperationException($"Server with ID '{server.Id}' not found.");
        }

        await _storage.SaveServerAsync(server);
        ServersChanged?.Invoke();
    }

    /// <summary>
    /// Removes a server.
    /// </summary>
    public async Task RemoveServerAsync(string serverId)
    {
        // There is no existence check, so ServersChanged is raised even when the id matched
        // nothing.
        await _storage.DeleteServerAsync(serverId);
        ServersChanged?.Invoke();
    }

    /// <summary>
    /// Gets the default server.
    /// </summary>
    public Task<AdminServer?> GetDefaultServerAsync() =>
        _storage.GetDefaultServerAsync();

    /// <summary>
    /// Sets a server as the default.
    /// </summary>
    public async Task SetDefaultServerAsync(string serverId)
    {
        await _storage.SetDefaultServerAsync(serverId);
        ServersChanged?.Invoke();
    }

    /// <summary>
    /// Tests the connection to a server.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(string serverId)
    {
        // An unknown id becomes a failed result rather than an exception, matching how the
        // overload below reports errors.
        var server = await _storage.GetServerAsync(serverId);
        if (server == null)
        {
            return ConnectionTestResult.Failed($"Server with ID '{serverId}' not found.");
        }

        return await TestConnectionAsync(server);
    }

    /// <summary>
    /// Tests the connection to a server.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(AdminServer server)
    {
        // Any exception from a probe, or from saving LastConnectedAt, is turned into a failed
        // result by the catch below.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Use a simple health check based on server type
            var result = server.Type switch
            {
                ServerType.Keycloak => await TestKeycloakConnectionAsync(server),
                ServerType.SharedProfile => await TestSharedProfileConnectionAsync(server),
                ServerType.BrinoRexApp => await TestBrinoRexAppConnectionAsync(server),
                ServerType.DataServer => await TestSharedProfileConnectionAsync(server),
                _ => ConnectionTestResult.Failed($"Unknown server type: {server.Type}")
            };

            stopwatch.Stop();
            // Replaces the 0 that the probe helpers pass to ConnectionTestResult.Successful with
            // the measured time.
            result.ResponseTimeMs = stopwatch.ElapsedMilliseconds;

            // Update last connected time on success
            if (result.Success)
            {
                // Only a successful test updates and persists LastConnectedAt. A server that
                // answered with requiresAuth also counts as successful here.
                server.LastConnectedAt = DateTime.UtcNow;
                await _storage.SaveServerAsync(server);
            }

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return ConnectionTestResult.Failed($"Connection failed: {ex.Message}");
        }
    }

    private async Task<ConnectionTestResult> TestKeycloakConnectionAsync(AdminServer server)
    {
        try
        {
            // Build Keycloak well-known endpoint
            var baseUrl = server.BaseUrl.TrimEnd('/');
            // Discovery uses DefaultRealm or "master". Token requests in GetKeycloakTokenAsync use
            // Auth.Realm instead, so the two can target different realms.
            var wellKnownUrl = $"{baseUrl}/realms/{server.DefaultRealm ?? "master"}/.well-known/openid-configuration";

            using var request = new HttpRequestMessage(HttpMethod.Get, wellKnownUrl);
            var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                // Values deserialize as JsonElement, so ToString on the issuer gives its string
                // text, and a missing issuer is reported as "unknown".
                var config = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                var issuer = config?.GetValueOrDefault("issuer")?.ToString();

                return new ConnectionTestResult
                {
                    Success = true,
                    Info = new Dictionary<string, object>
                    {
                        ["issuer"] = issuer ?? "unknown",
                        ["realm"] = server.DefaultRealm ?? "master"
                    }
                };
            }

            // Try admin API as fallback
            var adminUrl = $"{baseUrl}/admin/serverinfo";
            // Reached only when discovery returns a non-success status. A network failure on
            // discovery goes straight to the HttpRequestException catch without trying this
            // endpoint.
            using var authRequest = new HttpRequestMessage(HttpMethod.Get, adminUrl);
            
            // Add auth header if configured
            await AddAuthorizationHeader(authRequest, server);
            
            var authResponse = await _httpClient.SendAsync(authRequest);
            if (authResponse.IsSuccessStatusCode)
            {
                var serverInfo = await authResponse.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                var systemInfo = serverInfo?.GetValueOrDefault("systemInfo")?.ToString();
                
                // systemInfo is a JSON object, so ToString passes its raw JSON text as the second
                // argument.
                return ConnectionTestResult.Successful(0, systemInfo);
            }

            return ConnectionTestResult.Failed($"Keycloak connection failed: {authResponse.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            return ConnectionTestResult.Failed($"Cannot reach Keycloak server: {ex.Message}");
        }
    }

    private async Task<ConnectionTestResult> TestSharedProfileConnectionAsync(AdminServer server)
    {
        try
        {
            var baseUrl = server.BaseUrl.TrimEnd('/');

            // Probes the bare base URL with a trailing slash trimmed. Any success status counts as
            // reachable.
            using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl);
            await AddAuthorizationHeader(request, server);

            var response = await _httpClient.SendAsync(request);
            
            if (response.IsSuccessStatusCode)
            {
                return ConnectionTestResult.Successful(0);
            }

            // Check if we get Unauthorized (401) which means server is up but needs auth
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 shows the server is up, so it is reported as success with requiresAuth
                // set. A 403 falls through to the failed result below.
                return new ConnectionTestResult
                {
                    Success = true,
                    Info = new Dictionary<string, object>
                    {
                        ["requiresAuth"] = true
                    }
                };
            }

            return ConnectionTestResult.Failed($"SharedProfile API returned: {response.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            return ConnectionTestResult.Failed($"Cannot reach SharedProfile API: {ex.Message}");
        }
    }

    private async Task<ConnectionTestResult> TestBrinoRexAppConnectionAsync(AdminServer server)
    {
        try
        {
            var baseUrl = server.BaseUrl.TrimEnd('/');
            var url = $"{baseUrl}/admin/users";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            await AddAuthorizationHeader(request, server);

            var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                return ConnectionTestResult.Successful(0);
            }

            // Unlike the SharedProfile probe, both 401 and 403 count as reachable here.
            if (response.StatusCode == HttpStatusCode.Unauthorized || 
                response.StatusCode == HttpStatusCode.Forbidden)
            {
                return new ConnectionTestResult
                {
                    Success = true,
                    Info = new Dictionary<string, object>
                    {
                        ["requiresAuth"] = true
                    }
                };
            }

            return ConnectionTestResult.Failed($"BrinoRex App admin API returned: {response.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            return ConnectionTestResult.Failed($"Cannot reach BrinoRex App: {ex.Message}");
        }
    }

    /// <summary>
    /// Leaves the request without an Authorization header when the needed fields are empty, when
    /// token acquisition returns null, or when the method has no case here.
    /// </summary>
    private async Task AddAuthorizationHeader(HttpRequestMessage request, AdminServer server)
    {
        switch (server.Auth.Method)
        {
            case AuthMethod.Bearer:
                if (!string.IsNullOrEmpty(server.Auth.Token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", server.Auth.Token);
                }
                break;
                
            case AuthMethod.Basic:
                if (!string.IsNullOrEmpty(server.Auth.Username) && !string.IsNullOrEmpty(server.Auth.Password))
                {
                    // Encodes "username:password" as UTF-8 and then Base64. For example, "a" and
                    // "b" give "a:b", which becomes "YTpi".
                    var credentials = Convert.ToBase64String(
                        Encoding.UTF8.GetBytes($"{server.Auth.Username}:{server.Auth.Password}"));
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                }
                break;
                
            // A new token is requested on every call, so each probe that uses this header first
            // makes its own token request.
            case AuthMethod.Password:
                // For Keycloak password grant, we'd need to get a token first
                var token = await GetKeycloakTokenAsync(server);
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                break;

            case AuthMethod.ClientCredentials:
                var clientToken = await GetClientCredentialsTokenAsync(server);
                if (!string.IsNullOrEmpty(clientToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", clientToken);
                }
                break;
        }
    }

    /// <summary>
    /// Uses the OAuth password grant against the realm's token endpoint. It returns null for
    /// missing credentials, for a non-success status or for any exception, which is swallowed.
    /// </summary>
    private async Task<string?> GetKeycloakTokenAsync(AdminServer server)
    {
        if (string.IsNullOrEmpty(server.Auth.Username) || string.IsNullOrEmpty(server.Auth.Password))
        {
            return null;
        }

        try
        {
            var baseUrl = server.BaseUrl.TrimEnd('/');
            var realm = server.Auth.Realm ?? "master";
            var tokenUrl = $"{baseUrl}/realms/{realm}/protocol/openid-connect/token";

            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["client_id"] = server.Auth.ClientId ?? "admin-cli",
                ["username"] = server.Auth.Username,
                ["password"] = server.Auth.Password
            });

            var response = await _httpClient.PostAsync(tokenUrl, form);
            if (response.IsSuccessStatusCode)
            {
                var tokenResponse = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                // Returns null when the response has no access_token field.
                return tokenResponse?.GetValueOrDefault("access_token")?.ToString();
            }
        }
        catch
        {
            // Token acquisition failed
        }

        return null;
    }

    /// <summary>
    /// Uses the client_credentials grant with the same realm and endpoint rules and the same
    /// null-on-failure behavior as GetKeycloakTokenAsync.
    /// </summary>
    private async Task<string?> GetClientCredentialsTokenAsync(AdminServer server)
    {
        if (string.IsNullOrEmpty(server.Auth.ClientId) || string.IsNullOrEmpty(server.Auth.ClientSecret))
        {
            return null;
        }

        try
        {
            var baseUrl = server.BaseUrl.TrimEnd('/');
            var realm = server.Auth.Realm ?? "master";
            var tokenUrl = $"{baseUrl}/realms/{realm}/protocol/openid-connect/token";

            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = server.Auth.ClientId,
                ["client_secret"] = server.Auth.ClientSecret
            });

            var response = await _httpClient.PostAsync(tokenUrl, form);
            if (response.IsSuccessStatusCode)
            {
                var tokenResponse = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
                return tokenResponse?.GetValueOrDefault("access_token")?.ToString();
            }
        }
        catch
        {
            // Token acquisition failed
        }

        return null;
    }
}
