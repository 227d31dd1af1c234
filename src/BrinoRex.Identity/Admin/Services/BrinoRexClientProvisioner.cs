using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;

namespace BrinoRex.Identity.Admin.Services;

/// <summary>
/// Provisions the OpenID Connect client a BrinoRex app signs in with in a realm of the selected Keycloak server
/// (through the Keycloak admin REST API), and repairs the redirect URIs of the native clients it provisioned.
/// </summary>
public class BrinoRexClientProvisioner : IBrinoRexClientProvisioner, IBrinoRexNativeClientRedirectRepairService
{
    /// <summary>
    /// Client attribute that marks a provisioned client with its <see cref="BrinoRexClientAppType"/>.
    /// </summary>
    private const string AppTypeAttribute = "brinorex.app.type";

    /// <summary>
    /// Redirect URIs of a native app: it signs in through the system browser, which returns to a loopback listener.
    /// </summary>
    private static readonly List<string> NativeRedirectUris = ["http://127.0.0.1/*", "http://localhost/*"];

    private readonly HttpClient _httpClient;
    private readonly AdminContextService _context;
    private readonly IServerRegistry _serverRegistry;
    private readonly IAdminProviderFactory _providerFactory;

    public BrinoRexClientProvisioner(
        HttpClient httpClient, AdminContextService context, IServerRegistry serverRegistry, IAdminProviderFactory providerFactory)
    {
        _httpClient = httpClient;
        _context = context;
        _serverRegistry = serverRegistry;
        _providerFactory = providerFactory;
    }

    /// <summary>
    /// Creates the app's client, or brings an existing client with the same client ID to what the app needs.
    /// </summary>
    public async Task<BrinoRexClientProvisioningResult> ProvisionAsync(
        BrinoRexClientProvisioningRequest request,
        CancellationToken cancellationToken = default)
    {
        // Acts on the selected Keycloak server, or on the first registered one when the selection
        // isn't Keycloak.
        var (server, realm) = await GetKeycloakAsync();
        var token = await GetTokenAsync(server);

        var oidc = new OpenIdConnectOptions();
        // Trailing slashes are trimmed so that appending the callback paths doesn't produce a
        // double slash. OpenIdConnectOptions supplies ASP.NET Core's default paths, "/signin-oidc"
        // and "/signout-callback-oidc".
        var appUrl = request.AppUrl?.TrimEnd('/');
        // Native clients get a copy of the loopback list, so the request and result never share
        // the static list.
        List<string> redirectUris = request.AppType == BrinoRexClientAppType.Native
            ? [.. NativeRedirectUris]
            : [appUrl + oidc.CallbackPath];
        var attributes = new JsonObject { [AppTypeAttribute] = request.AppType.ToString() };
        var client = new JsonObject
        {
            ["clientId"] = request.ClientId,
            ["enabled"] = true,
            ["publicClient"] = true,
            ["standardFlowEnabled"] = true,
            ["redirectUris"] = ToJsonArray(redirectUris)
        };
        if (request.AppType == BrinoRexClientAppType.Web)
        {
            // Web clients only. AppUrl must be an absolute URI here, or Uri throws. The web origin
            // is its scheme, host and port.
            client["webOrigins"] = ToJsonArray([new Uri(appUrl!).GetLeftPart(UriPartial.Authority)]);
            attributes["post.logout.redirect.uris"] = appUrl + oidc.SignedOutCallbackPath;
        }

        var existing = (await GetClientsAsync(server, realm, token, request.ClientId, cancellationToken)).FirstOrDefault();
        if (existing == null)
        {
            client["attributes"] = attributes;
            using var _ = await SendAsync(HttpMethod.Post, ClientsUrl(server, realm), token, client, cancellationToken);
        }
        else
        {
            // Only the fields set above are overwritten. Every other field and attribute of the
            // existing client is sent back as read. DeepClone is needed because a JsonNode can
            // belong to only one parent.
            foreach (var (name, value) in client)
            {
                existing[name] = value?.DeepClone();
            }
            var existingAttributes = existing["attributes"] as JsonObject ?? (JsonObject)(existing["attributes"] = new JsonObject());
            foreach (var (name, value) in attributes)
            {
                existingAttributes[name] = value?.DeepClone();
            }
            using var _ = await SendAsync(HttpMethod.Put, $"{ClientsUrl(server, realm)}/{existing["id"]}", token, existing, cancellationToken);
        }

        // Created is true only when no client with this client ID existed.
        return new BrinoRexClientProvisioningResult(request.ClientId, realm, existing == null, redirectUris);
    }

    /// <summary>
    /// Gives every native client of the realm the native redirect URIs, and reports the clients it changed.
    /// </summary>
    public async Task<BrinoRexNativeClientRedirectRepairResult> RepairNativeClientRedirectsAsync(
        CancellationToken cancellationToken = default)
    {
        var (server, realm) = await GetKeycloakAsync();
        var token = await GetTokenAsync(server);
        var repaired = new List<string>();

        foreach (var client in await GetClientsAsync(server, realm, token, null, cancellationToken))
        {
            // Compared as sets, so order and duplicates don't count as a difference. Clients
            // without the Native app-type attribute are never touched.
            var redirectUris = client["redirectUris"]?.AsArray().Select(u => (string?)u).ToHashSet() ?? [];
            if ((string?)client["attributes"]?[AppTypeAttribute] != nameof(BrinoRexClientAppType.Native) ||
                redirectUris.SetEquals(NativeRedirectUris))
            {
                continue;
            }

            // Only redirectUris changes. The rest of the representation is put back as it was
            // read.
            client["redirectUris"] = ToJsonArray(NativeRedirectUris);
            using var _ = await SendAsync(HttpMethod.Put, $"{ClientsUrl(server, realm)}/{client["id"]}", token, client, cancellationToken);
            repaired.Add((string)client["clientId"]!);
        }

        return new BrinoRexNativeClientRedirectRepairResult(realm, repaired, [.. NativeRedirectUris]);
    }

    /// <summary>
    /// The selected server and realm when the selection is a Keycloak server, else the first registered Keycloak
    /// server and its default realm.
    /// </summary>
    private async Task<(AdminServer Server, string Realm)> GetKeycloakAsync()
    {
        await _context.InitializeAsync();
        // Initializes the context first so that a stored selection is restored before it is read.
        if (_context.CurrentServer is { Type: ServerType.Keycloak } current)
        {
            return (current, _context.CurrentRealm ?? current.DefaultRealm ?? "master");
        }

        var server = (await _serverRegistry.GetAllServersAsync()).FirstOrDefault(s => s.Type == ServerType.Keycloak)
            ?? throw new InvalidOperationException("No Keycloak server is registered.");
        return (server, server.DefaultRealm ?? "master");
    }

    /// <summary>
    /// The admin token, signed in as the server's Keycloak provider signs in.
    /// </summary>
    private Task<string?> GetTokenAsync(AdminServer server) =>
        _providerFactory.GetKeycloakProvider(server).GetAccessTokenAsync();

    private async Task<List<JsonObject>> GetClientsAsync(
        AdminServer server, string realm, string? token, string? clientId, CancellationToken cancellationToken)
    {
        var url = ClientsUrl(server, realm) + (clientId == null ? "" : $"?clientId={Uri.EscapeDataString(clientId)}");
        using var response = await SendAsync(HttpMethod.Get, url, token, null, cancellationToken);
        var clients = await response.Content.ReadFromJsonAsync<List<JsonObject>>(cancellationToken);
        return clients ?? [];
    }

    /// <summary>
    /// On success the caller owns the response and must dispose it. On an error status the response
    /// is disposed here and HttpRequestException propagates.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string url, string? token, JsonObject? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null)
        {
            request.Content = JsonContent.Create(body);
        }

        var response = await _httpClient.SendAsync(request, cancellationToken);
        try
        {
            response.EnsureSuccessStatusCode();
        }
        catch
        {
            response.Dispose();
            throw;
        }
        return response;
    }

    /// <summary>
    /// The realm is escaped as a single path segment, and a trailing slash on BaseUrl is dropped.
    /// </summary>
    private static string ClientsUrl(AdminServer server, string realm) =>
        $"{server.BaseUrl.TrimEnd('/')}/admin/realms/{Uri.EscapeDataString(realm)}/clients";

    private static JsonArray ToJsonArray(List<string> values) => new(values.Select(v => (JsonNode?)v).ToArray());
}
