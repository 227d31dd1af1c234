/*
 * Checks whether an admin server can be reached and used, and reports the outcome as a
 * ConnectionTestResult instead of throwing. TestConnectionAsync first validates the URL and the
 * credentials the chosen auth method needs, then asks the factory for a provider and runs a
 * type-specific probe. Most probes fetch a one-item page of users and report its total count. A
 * Keycloak server using password auth that fails that probe falls back to an unauthenticated
 * OpenID discovery request. Any exception that escapes a probe is turned into a failed result by
 * the outer catch blocks.
 */
using System.Diagnostics;
using System.Net.Http;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;

namespace BrinoRex.Identity.Admin.Services;

/// <summary>
/// Tests connectivity to admin servers.
/// </summary>
public class ServerConnectionTester
{
    private readonly IAdminProviderFactory _providerFactory;

    public ServerConnectionTester(IAdminProviderFactory providerFactory)
    {
        _providerFactory = providerFactory;
    }

    /// <summary>
    /// Tests the connection to an admin server.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(AdminServer server)
    {
        // Started before validation so the time reported on a result covers provider creation and
        // the probe together.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Basic validation
            var validationError = ValidateServerConfiguration(server);
            // A validation failure returns before any provider is built or any network request is
            // sent.
            if (validationError != null)
            {
                return ConnectionTestResult.Failed(validationError);
            }

            // Create provider and test connection
            IAdminProvider provider;
            // Only NotSupportedException is caught here, for a type with no registered factory.
            // Other errors go to the outer catch, for example the InvalidOperationException a
            // SharedProfile or DataServer factory throws when its profile service is missing,
            // which ends up as "Connection failed: ...".
            try
            {
                provider = _providerFactory.CreateProvider(server);
            }
            catch (NotSupportedException ex)
            {
                return ConnectionTestResult.Failed($"Server type '{server.Type}' is not supported: {ex.Message}");
            }

            // Provider-specific connection test
            var result = server.Type switch
            {
                ServerType.Keycloak => await TestKeycloakConnectionAsync(provider, server),
                ServerType.SharedProfile => await TestSharedProfileConnectionAsync(provider),
                ServerType.BrinoRexApp => await TestBrinoRexAppConnectionAsync(provider),
                ServerType.DataServer => await TestSharedProfileConnectionAsync(provider),
                _ => ConnectionTestResult.Failed($"Unknown server type: {server.Type}")
            };

            // Elapsed time is copied only onto results that come back through the switch. The
            // catch blocks below build a new failed result and do not record it.
            stopwatch.Stop();
            result.ResponseTimeMs = stopwatch.ElapsedMilliseconds;
            return result;
        }
        catch (HttpRequestException ex)
        {
            stopwatch.Stop();
            return ConnectionTestResult.Failed($"Network error: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            stopwatch.Stop();
            // Reached on a timeout, including the 10 second limit of the discovery client in
            // TestKeycloakWellKnownAsync, because that method catches only HttpRequestException.
            return ConnectionTestResult.Failed("Connection timed out. Please check the server URL and try again.");
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return ConnectionTestResult.Failed($"Connection failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the first problem found as a user-facing message, or null when the configuration
    /// passes.
    /// </summary>
    private static string? ValidateServerConfiguration(AdminServer server)
    {
        if (string.IsNullOrWhiteSpace(server.BaseUrl))
        {
            return "Server URL is required.";
        }

        // Rejects relative URLs and any scheme other than http or https. For example, an ftp URL
        // is absolute but still fails here.
        if (!Uri.TryCreate(server.BaseUrl, UriKind.Absolute, out var uri) || 
            (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            return "Server URL must be a valid HTTP or HTTPS URL.";
        }

        // Validate auth configuration based on method
        switch (server.Auth.Method)
        {
            // Auth methods that have no case here, such as Basic, pass without any credential
            // check.
            case AuthMethod.Password:
                if (string.IsNullOrWhiteSpace(server.Auth.Username) || 
                    string.IsNullOrWhiteSpace(server.Auth.Password))
                {
                    return "Username and password are required for password authentication.";
                }
                break;

            case AuthMethod.ClientCredentials:
                if (string.IsNullOrWhiteSpace(server.Auth.ClientId) ||
                    string.IsNullOrWhiteSpace(server.Auth.ClientSecret))
                {
                    return "Client ID and secret are required for client credentials authentication.";
                }
                break;

            case AuthMethod.Bearer:
                if (string.IsNullOrWhiteSpace(server.Auth.Token))
                {
                    return "Bearer token is required for token authentication.";
                }
                break;
        }

        return null;
    }

    private async Task<ConnectionTestResult> TestKeycloakConnectionAsync(IAdminProvider provider, AdminServer server)
    {
        // The realm is DefaultRealm, then Auth.Realm, then "master". For example, with no
        // DefaultRealm and an Auth.Realm of "ops", "ops" is used.
        var realm = server.DefaultRealm ?? server.Auth.Realm ?? "master";

        // For password auth, verify credentials directly
        if (server.Auth.Method == AuthMethod.Password)
        {
            // Catches every exception, so bad credentials or an unreachable admin API both fall
            // back to the discovery check. That check can still succeed and report Keycloak as
            // reachable.
            try
            {
                var users = await provider.GetUsersAsync(new UserQuery { PageSize = 1 });
                
                return new ConnectionTestResult
                {
                    Success = true,
                    Info = new Dictionary<string, object>
                    {
                        ["realm"] = realm,
                        ["userCount"] = users.TotalCount
                    }
                };
            }
            catch
            {
                return await TestKeycloakWellKnownAsync(server, realm);
            }
        }
        
        // Other auth methods catch only AdminProviderException. Network errors and timeouts
        // propagate to TestConnectionAsync, which maps them to its own messages.
        try
        {
            var users = await provider.GetUsersAsync(new UserQuery { PageSize = 1 });
            return new ConnectionTestResult
            {
                Success = true,
                Info = new Dictionary<string, object>
                {
                    ["realm"] = realm,
                    ["userCount"] = users.TotalCount
                }
            };
        }
        catch (AdminProviderException ex)
        {
            return ConnectionTestResult.Failed($"Authentication failed: {ex.Message}");
        }
    }

    private async Task<ConnectionTestResult> TestKeycloakWellKnownAsync(AdminServer server, string realm)
    {
        try
        {
            // Uses its own short-lived client with a 10 second timeout and no authorization. It
            // does not use the provider's HttpClient.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var wellKnownUrl = $"{server.BaseUrl.TrimEnd('/')}/realms/{realm}/.well-known/openid-configuration";
            
            using var response = await httpClient.GetAsync(wellKnownUrl);
            
            if (response.IsSuccessStatusCode)
            {
                return new ConnectionTestResult
                {
                    Success = true,
                    Info = new Dictionary<string, object>
                    {
                        ["realm"] = realm,
                        ["message"] = "Keycloak is reachable. Configure authentication to manage users and roles."
                    }
                };
            }
            
            return ConnectionTestResult.Failed($"Keycloak returned: {response.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            return ConnectionTestResult.Failed($"Cannot reach Keycloak: {ex.Message}");
        }
    }

    /// <summary>
    /// Used for both SharedProfile and DataServer servers. It reports the total count as
    /// "profileCount" rather than "userCount".
    /// </summary>
    private static async Task<ConnectionTestResult> TestSharedProfileConnectionAsync(IAdminProvider provider)
    {
        try
        {
            var profiles = await provider.GetUsersAsync(new UserQuery { PageSize = 1 });
            
            return new ConnectionTestResult
            {
                Success = true,
                Info = new Dictionary<string, object>
                {
                    ["profileCount"] = profiles.TotalCount
                }
            };
        }
        catch (AdminProviderException ex)
        {
            return ConnectionTestResult.Failed($"Connection failed: {ex.Message}");
        }
    }

    private static async Task<ConnectionTestResult> TestBrinoRexAppConnectionAsync(IAdminProvider provider)
    {
        try
        {
            var users = await provider.GetUsersAsync(new UserQuery { PageSize = 1 });
            return new ConnectionTestResult
            {
                Success = true,
                Info = new Dictionary<string, object>
                {
                    ["userCount"] = users.TotalCount
                }
            };
        }
        catch (AdminProviderException ex)
        {
            return ConnectionTestResult.Failed($"Connection failed: {ex.Message}");
        }
    }
}
