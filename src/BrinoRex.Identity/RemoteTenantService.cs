/*
 * Maps each tenant and membership operation onto one HTTP call against the tenant API, building
 * URLs from the configured endpoint with escaped path segments. Writes send JSON bodies and check
 * the status, so any non-success status throws. Only GetTenantAsync turns a 404 into null, and the
 * two list reads yield an empty list when the JSON body is null. The HttpClient is supplied by the
 * caller, and the service keeps no other state.
 */
using System.Net;
using System.Net.Http.Json;
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity;

/// <summary>
/// Tenant and member management over the tenant API at <see cref="MultiTenantOptions.TenantApiEndpoint"/>:
/// <c>{endpoint}</c>, <c>{endpoint}/{tenantId}</c>, <c>{endpoint}/{tenantId}/members[/{userId}[/roles]]</c> and
/// <c>{endpoint}/{tenantId}/owner</c>. A refused request throws <see cref="HttpRequestException"/>.
/// </summary>
public class RemoteTenantService : ITenantService
{
    private readonly IdentityOptions _options;
    private readonly HttpClient _httpClient;

    public RemoteTenantService(IdentityOptions options, HttpClient httpClient)
    {
        _options = options;
        _httpClient = httpClient;
    }

    public async Task<ITenant> CreateTenantAsync(string name, string? displayName = null)
    {
        // displayName falls back to name, so the body always carries both fields.
        using var response = await _httpClient.PostAsJsonAsync(BaseUrl, new { name, displayName = displayName ?? name });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<Tenant>())!;
    }

    public async Task<ITenant?> GetTenantAsync(string tenantId)
    {
        using var response = await _httpClient.GetAsync(TenantUrl(tenantId));
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Tenant>();
    }

    public async Task UpdateTenantAsync(ITenant tenant)
    {
        // Copies only these five properties into a concrete Tenant, so the serialized body has the
        // Tenant shape whatever ITenant implementation is passed.
        var body = new Tenant
        {
            TenantId = tenant.TenantId,
            Name = tenant.Name,
            DisplayName = tenant.DisplayName,
            LogoUrl = tenant.LogoUrl,
            Metadata = tenant.Metadata
        };
        using var response = await _httpClient.PutAsJsonAsync(TenantUrl(tenant.TenantId), body);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteTenantAsync(string tenantId)
    {
        using var response = await _httpClient.DeleteAsync(TenantUrl(tenantId));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// skip and take go into the query string unchecked; a non-success status throws from
    /// GetFromJsonAsync, and a null JSON body yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ITenant>> ListTenantsAsync(int skip = 0, int take = 100)
        => await _httpClient.GetFromJsonAsync<List<Tenant>>($"{BaseUrl}?skip={skip}&take={take}") ?? new();

    public async Task AddMemberAsync(string tenantId, string userId, IEnumerable<string>? roles = null)
    {
        // roles may be null and is then sent as a JSON null.
        using var response = await _httpClient.PostAsJsonAsync($"{TenantUrl(tenantId)}/members", new { userId, roles });
        response.EnsureSuccessStatusCode();
    }

    public async Task RemoveMemberAsync(string tenantId, string userId)
    {
        using var response = await _httpClient.DeleteAsync(MemberUrl(tenantId, userId));
        response.EnsureSuccessStatusCode();
    }

    public async Task UpdateMemberRolesAsync(string tenantId, string userId, IEnumerable<string> roles)
    {
        // The body is the bare JSON array of role names, not an object.
        using var response = await _httpClient.PutAsJsonAsync($"{MemberUrl(tenantId, userId)}/roles", roles);
        response.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<TenantMember>> GetMembersAsync(string tenantId)
        => await _httpClient.GetFromJsonAsync<List<TenantMember>>($"{TenantUrl(tenantId)}/members") ?? new();

    public async Task SetOwnerAsync(string tenantId, string userId)
    {
        using var response = await _httpClient.PutAsJsonAsync($"{TenantUrl(tenantId)}/owner", new { userId });
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Trailing slashes are trimmed so joined paths have a single separator; with no multi-tenant
    /// options or endpoint the base is empty and URLs become relative paths such as "/t1".
    /// </summary>
    private string BaseUrl => _options.MultiTenant?.TenantApiEndpoint?.TrimEnd('/') ?? "";

    /// <summary>
    /// Escaping keeps an ID with slashes or spaces in one segment, e.g. "a/b" becomes "a%2Fb".
    /// </summary>
    private string TenantUrl(string tenantId) => $"{BaseUrl}/{Uri.EscapeDataString(tenantId)}";

    private string MemberUrl(string tenantId, string userId) => $"{TenantUrl(tenantId)}/members/{Uri.EscapeDataString(userId)}";
}
