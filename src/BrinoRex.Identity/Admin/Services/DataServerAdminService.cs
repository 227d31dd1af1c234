/*
 * Wraps the data server's admin endpoints for a caller-supplied base URL. Most public methods
 * build an escaped URL with AdminUrl and go through GetAsync or SendAsync, which return null on
 * 404, and then map that null to an empty list, an empty page or an InvalidOperationException.
 * DeleteManagedTableAsync and ExportDataAsync call SendRequestAsync directly, so a 404 throws for
 * them. SendRequestAsync is the one place requests reach the HttpClient: it writes the JSON body,
 * adds the bearer token when there is one and records refusals in HasAuthorizationError. That flag
 * is shared by every call on the instance and stays set until ClearRequestState is called.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Services;

/// <summary>
/// Client for the data server's admin API (under <c>{baseUrl}/admin</c>) and the shared-profile lookup.
/// Requests carry the signed-in user's access token when an <see cref="IIdentityService"/> is registered.
/// </summary>
public class DataServerAdminService : IDataServerAdminService
{
    private readonly HttpClient _httpClient;
    private readonly IIdentityService? _identityService;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and the same options are
    /// used both to write request bodies and to read responses.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// identityService may be null, and then every request goes out without an Authorization
    /// header.
    /// </summary>
    public DataServerAdminService(HttpClient httpClient, IIdentityService? identityService)
    {
        _httpClient = httpClient;
        _identityService = identityService;
    }

    /// <summary>
    /// Whether a request was refused with 401 or 403 since the last <see cref="ClearRequestState"/>.
    /// </summary>
    public bool HasAuthorizationError { get; private set; }

    /// <summary>
    /// Clears the state left by earlier requests.
    /// </summary>
    public void ClearRequestState() => HasAuthorizationError = false;

    /// <summary>
    /// A 404 or a JSON null body becomes an exception here, not null, because callers always expect
    /// an overview.
    /// </summary>
    public async Task<DataServerOverview> GetOverviewAsync(string baseUrl) =>
        await GetAsync<DataServerOverview>(AdminUrl(baseUrl, "overview"))
        ?? throw new InvalidOperationException("The data server returned no overview.");

    /// <summary>
    /// A 404 or a JSON null body gives an empty list, so a missing endpoint and an empty result
    /// look the same to callers.
    /// </summary>
    public async Task<List<NamespaceInfo>> GetNamespacesAsync(string baseUrl) =>
        await GetAsync<List<NamespaceInfo>>(AdminUrl(baseUrl, "namespaces")) ?? [];

    public async Task<List<TableInfo>> GetTablesAsync(string baseUrl, string ns) =>
        await GetAsync<List<TableInfo>>(AdminUrl(baseUrl, "namespaces", ns, "tables")) ?? [];

    public Task<ManagedTableDefinitionInfo?> GetManagedTableDefinitionAsync(string baseUrl, string ns, string table) =>
        GetAsync<ManagedTableDefinitionInfo>(AdminUrl(baseUrl, "managed-tables", ns, table));

    /// <summary>
    /// The URL takes the namespace and table from the request body itself, so the path and the
    /// payload name the same table.
    /// </summary>
    public Task<ManagedTableDefinitionInfo?> UpsertManagedTableAsync(string baseUrl, ManagedTableUpsertRequest request) =>
        SendAsync<ManagedTableDefinitionInfo>(HttpMethod.Put,
            AdminUrl(baseUrl, "managed-tables", request.Namespace, request.TableName), request);

    public async Task DeleteManagedTableAsync(string baseUrl, string ns, string table)
    {
        // This goes around SendAsync, so a 404 is not turned into a quiet result and
        // EnsureSuccessStatusCode throws for it.
        using var response = await SendRequestAsync(HttpMethod.Delete, AdminUrl(baseUrl, "managed-tables", ns, table), null);
        response.EnsureSuccessStatusCode();
    }

    public async Task<List<SyncSchemaCatalogItemInfo>> GetSyncSchemaCatalogAsync(string baseUrl) =>
        await GetAsync<List<SyncSchemaCatalogItemInfo>>(AdminUrl(baseUrl, "sync-schemas", "catalog")) ?? [];

    public async Task<List<InstalledSyncSchemaManifestInfo>> GetInstalledSyncSchemasAsync(string baseUrl) =>
        await GetAsync<List<InstalledSyncSchemaManifestInfo>>(AdminUrl(baseUrl, "sync-schemas", "installed")) ?? [];

    public Task<SyncSchemaInstallResult?> InstallSyncSchemaAsync(string baseUrl, SyncSchemaInstallRequest request) =>
        SendAsync<SyncSchemaInstallResult>(HttpMethod.Post, AdminUrl(baseUrl, "sync-schemas", "install"), request);

    public async Task<List<TableUserInfo>> GetTableUsersAsync(string baseUrl, string ns, string table) =>
        await GetAsync<List<TableUserInfo>>(AdminUrl(baseUrl, "namespaces", ns, "tables", table, "users")) ?? [];

    /// <summary>
    /// The query options go in a POST body, not the query string, and a 404 gives an empty page
    /// built from an empty list and 0.
    /// </summary>
    public async Task<DataPagedResult> GetDataAsync(string baseUrl, string ns, string table, DataQueryOptions query) =>
        await SendAsync<DataPagedResult>(HttpMethod.Post,
            AdminUrl(baseUrl, "namespaces", ns, "tables", table, "data", "query"), query) ?? new DataPagedResult([], 0);

    /// <summary>
    /// rowId is escaped as a path segment by AdminUrl, and userId is escaped separately and
    /// appended after the path as a query string.
    /// </summary>
    public Task<DataRow?> GetDataRowAsync(string baseUrl, string ns, string table, string rowId, string userId) =>
        GetAsync<DataRow>(AdminUrl(baseUrl, "namespaces", ns, "tables", table, "data", rowId) + UserQuery(userId));

    public async Task<List<DataHistoryRow>> GetDataHistoryAsync(string baseUrl, string ns, string table, string rowId, string userId) =>
        await GetAsync<List<DataHistoryRow>>(
            AdminUrl(baseUrl, "namespaces", ns, "tables", table, "data", rowId, "history") + UserQuery(userId)) ?? [];

    /// <summary>
    /// This targets sharedProfileApiUrl plus "/lookup", not the /admin tree, but it still goes
    /// through SendRequestAsync, so it carries the same token and updates HasAuthorizationError.
    /// </summary>
    public async Task<List<SharedProfileLookupResult>> LookupSharedProfilesAsync(string sharedProfileApiUrl, IEnumerable<string> userIds) =>
        await SendAsync<List<SharedProfileLookupResult>>(HttpMethod.Post,
            $"{sharedProfileApiUrl.TrimEnd('/')}/lookup", new SharedProfileLookupRequest(userIds.ToList())) ?? [];

    public async Task<UserDataSummary> GetUserSummaryAsync(string baseUrl, string userId) =>
        await GetAsync<UserDataSummary>(AdminUrl(baseUrl, "users", userId, "summary"))
        ?? throw new InvalidOperationException("The data server returned no user summary.");

    /// <summary>
    /// The raw response bytes are returned unparsed, and any non-success status, 404 included,
    /// throws.
    /// </summary>
    public async Task<byte[]> ExportDataAsync(string baseUrl, string ns, string table, DataQueryOptions query)
    {
        using var response = await SendRequestAsync(HttpMethod.Post,
            AdminUrl(baseUrl, "namespaces", ns, "tables", table, "data", "export"), query);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    private static string AdminUrl(string baseUrl, params string[] segments) =>
        $"{baseUrl.TrimEnd('/')}/admin/{string.Join('/', segments.Select(Uri.EscapeDataString))}";

    private static string UserQuery(string userId) => $"?userId={Uri.EscapeDataString(userId)}";

    private Task<T?> GetAsync<T>(string url) => SendAsync<T>(HttpMethod.Get, url, null);

    /// <summary>
    /// Sends a request and reads its JSON body; a 404 gives null, other failures throw.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpMethod method, string url, object? body)
    {
        using var response = await SendRequestAsync(method, url, body);
        // The 404 check has to come before EnsureSuccessStatusCode, or a missing resource would
        // throw instead of returning default (null).
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return default;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(_jsonOptions);
    }

    /// <summary>
    /// Sends a request with the bearer token and notes a refusal (401/403) in <see cref="HasAuthorizationError"/>.
    /// </summary>
    private async Task<HttpResponseMessage> SendRequestAsync(HttpMethod method, string url, object? body)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body != null)
        {
            // Using the runtime type writes every property of the actual object even though the
            // parameter is typed object.
            request.Content = JsonContent.Create(body, body.GetType(), options: _jsonOptions);
        }

        // The token is requested again for every request, and a null or empty token leaves the
        // header off instead of sending an empty bearer value.
        var token = _identityService != null ? await _identityService.GetAccessTokenAsync() : null;
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        var response = await _httpClient.SendAsync(request);
        // The response is still returned unchanged after a refusal, so the caller's
        // EnsureSuccessStatusCode is what throws.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            HasAuthorizationError = true;
        }

        return response;
    }
}
