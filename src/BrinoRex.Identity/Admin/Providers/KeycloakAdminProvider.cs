/*
 * Maps each admin call onto a request to one realm's admin REST endpoints and translates
 * Keycloak's JSON shapes into the admin models and back. Every request passes through SendAsync.
 * It builds the realm URL, attaches a bearer token from GetAccessTokenAsync, sends the body as
 * JSON without null properties and turns a failed status into AdminProviderException. Tokens
 * obtained with a password or client credentials are cached until shortly before they expire.
 * Responses from SendAsync belong to the caller, which disposes them once the body or headers have
 * been read.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Providers;

/// <summary>
/// Admin provider over Keycloak's admin REST API. It manages the server's realm
/// (<see cref="AdminServer.DefaultRealm"/>, else the sign-in realm, else "master") and signs in as
/// <see cref="AdminServer.Auth"/> says: password or client credentials at the sign-in realm's token endpoint,
/// a bearer token, or else the current user's token from the identity service.
/// </summary>
public class KeycloakAdminProvider : IAdminProvider
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; leaving out nulls means a
    /// partly filled representation sends only the fields that were set, as SetUserEnabledAsync and
    /// UpdateRoleAsync rely on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _httpClient;
    private readonly AdminServer _server;
    private readonly IIdentityService? _identityService;
    /// <summary>
    /// Cached admin token and the time until which it is reused; set only for password and
    /// client-credential sign-in.
    /// </summary>
    private string? _token;
    private DateTimeOffset _tokenExpiresAt;

    public KeycloakAdminProvider(HttpClient httpClient, AdminServer server, IIdentityService? identityService)
    {
        _httpClient = httpClient;
        _server = server;
        _identityService = identityService;
    }

    public ServerType SupportedType => ServerType.Keycloak;
    public AdminServer Server => _server;

    private string BaseUrl => _server.BaseUrl.TrimEnd('/');
    /// <summary>
    /// The managed realm can differ from the sign-in realm: a token from "master" may administer
    /// the realm named by DefaultRealm.
    /// </summary>
    private string Realm => _server.DefaultRealm ?? _server.Auth.Realm ?? "master";

    // ==================== Users ====================

    public async Task<PagedResult<AdminUser>> GetUsersAsync(UserQuery query)
    {
        // Search and enabled filters go to both the count and the list request; the paging
        // parameters are added only after the count is fetched.
        var filter = new List<string>();
        if (!string.IsNullOrEmpty(query.Search))
            filter.Add($"search={Uri.EscapeDataString(query.Search)}");
        if (query.Enabled.HasValue)
            filter.Add($"enabled={query.Enabled.Value.ToString().ToLowerInvariant()}");

        // Keycloak pages but does not sort: a sorted query fetches every match and pages here.
        var total = await GetAsync<int>("users/count?" + string.Join("&", filter));
        var sorted = !string.IsNullOrEmpty(query.SortBy);
        // Unsorted, Page 2 of size 20 asks for first=40 and max=20. Sorted, first=0 and max=total
        // fetch every match, which is then sorted and cut to the same 20 here.
        filter.Add($"first={(sorted ? 0 : query.Page * query.PageSize)}");
        filter.Add($"max={(sorted ? total : query.PageSize)}");
        var users = (await GetAsync<List<UserRepresentation>>("users?" + string.Join("&", filter))).Select(ToAdminUser);
        if (sorted)
            users = BuiltinAdminProvider.Sort(users, query).Skip(query.Page * query.PageSize).Take(query.PageSize);

        return new PagedResult<AdminUser>
        {
            Items = users.ToList(),
            TotalCount = total,
            Page = query.Page,
            PageSize = query.PageSize
        };
    }

    /// <summary>
    /// A not-found response becomes null through GetOrNullAsync; other failures still throw.
    /// </summary>
    public async Task<AdminUser?> GetUserAsync(string userId) =>
        await GetOrNullAsync<UserRepresentation>($"users/{Uri.EscapeDataString(userId)}") is { } user ? ToAdminUser(user) : null;

    public async Task<string?> CreateUserAsync(AdminUser user)
    {
        // The new user's ID is read from the Location header of the creation response.
        using var response = await SendAsync(HttpMethod.Post, "users", ToRepresentation(user));
        return CreatedId(response);
    }

    /// <summary>
    /// ToRepresentation leaves out the ID, display name, avatar, roles and metadata, so only the
    /// fields it maps are sent.
    /// </summary>
    public async Task UpdateUserAsync(string userId, AdminUser user) =>
        (await SendAsync(HttpMethod.Put, $"users/{Uri.EscapeDataString(userId)}", ToRepresentation(user))).Dispose();

    public async Task DeleteUserAsync(string userId) =>
        (await SendAsync(HttpMethod.Delete, $"users/{Uri.EscapeDataString(userId)}")).Dispose();

    public async Task ResetPasswordAsync(string userId, string newPassword, bool temporary = false) =>
        (await SendAsync(HttpMethod.Put, $"users/{Uri.EscapeDataString(userId)}/reset-password",
            new CredentialRepresentation("password", newPassword, temporary))).Dispose();

    /// <summary>
    /// Only Enabled is set, so with nulls omitted the body is just the enabled flag.
    /// </summary>
    public async Task SetUserEnabledAsync(string userId, bool enabled) =>
        (await SendAsync(HttpMethod.Put, $"users/{Uri.EscapeDataString(userId)}", new UserRepresentation { Enabled = enabled })).Dispose();

    // ==================== Roles (realm roles) ====================

    public async Task<List<AdminRole>> GetRolesAsync() =>
        (await GetAsync<List<RoleRepresentation>>("roles")).Select(ToAdminRole).ToList();

    /// <summary>
    /// Role IDs are Keycloak's generated IDs, looked up through roles-by-id rather than by name.
    /// </summary>
    public async Task<AdminRole?> GetRoleAsync(string roleId) =>
        await GetOrNullAsync<RoleRepresentation>($"roles-by-id/{Uri.EscapeDataString(roleId)}") is { } role ? ToAdminRole(role) : null;

    public async Task CreateRoleAsync(AdminRole role) =>
        (await SendAsync(HttpMethod.Post, "roles", new RoleRepresentation { Name = role.Name, Description = role.Description })).Dispose();

    /// <summary>
    /// An empty name becomes null and is left out of the body, so the role keeps its current name.
    /// </summary>
    public async Task UpdateRoleAsync(string roleId, AdminRole role) =>
        (await SendAsync(HttpMethod.Put, $"roles-by-id/{Uri.EscapeDataString(roleId)}", new RoleRepresentation
        {
            Name = string.IsNullOrEmpty(role.Name) ? null : role.Name,
            Description = role.Description
        })).Dispose();

    public async Task DeleteRoleAsync(string roleId) =>
        (await SendAsync(HttpMethod.Delete, $"roles-by-id/{Uri.EscapeDataString(roleId)}")).Dispose();

    public Task<List<AdminRole>> GetUserRolesAsync(string userId) =>
        GetRoleMappingsAsync($"users/{Uri.EscapeDataString(userId)}");

    public Task AssignUserRolesAsync(string userId, List<string> roleIds) =>
        SendRoleMappingsAsync(HttpMethod.Post, $"users/{Uri.EscapeDataString(userId)}", roleIds);

    public Task RemoveUserRolesAsync(string userId, List<string> roleIds) =>
        SendRoleMappingsAsync(HttpMethod.Delete, $"users/{Uri.EscapeDataString(userId)}", roleIds);

    // ==================== Groups ====================

    public async Task<List<AdminGroup>> GetGroupsAsync()
    {
        var groups = new List<AdminGroup>();
        // Walks depth-first, adding each group before its subgroups, so the flat list is in
        // pre-order.
        void Flatten(IEnumerable<AdminGroup> level)
        {
            foreach (var group in level)
            {
                groups.Add(group);
                Flatten(group.SubGroups);
            }
        }
        // Top-level groups get no parent; ToAdminGroup passes each group's ID down to the
        // subgroups embedded in the response.
        Flatten((await GetAsync<List<GroupRepresentation>>("groups")).Select(g => ToAdminGroup(g, null)));
        return groups;
    }

    public async Task<AdminGroup?> GetGroupAsync(string groupId) =>
        await GetOrNullAsync<GroupRepresentation>($"groups/{Uri.EscapeDataString(groupId)}") is { } group ? ToAdminGroup(group, null) : null;

    public async Task<List<AdminGroup>> GetGroupChildrenAsync(string groupId) =>
        (await GetAsync<List<GroupRepresentation>>($"groups/{Uri.EscapeDataString(groupId)}/children"))
            .Select(g => ToAdminGroup(g, groupId)).ToList();

    public async Task<string?> CreateGroupAsync(AdminGroup group, string? parentId = null)
    {
        // Top-level groups are posted to groups, child groups to the parent's children endpoint.
        var path = parentId == null ? "groups" : $"groups/{Uri.EscapeDataString(parentId)}/children";
        using var response = await SendAsync(HttpMethod.Post, path, new GroupRepresentation { Name = group.Name, Attributes = group.Attributes });
        return CreatedId(response);
    }

    public async Task UpdateGroupAsync(string groupId, AdminGroup group) =>
        (await SendAsync(HttpMethod.Put, $"groups/{Uri.EscapeDataString(groupId)}",
            new GroupRepresentation { Name = group.Name, Attributes = group.Attributes })).Dispose();

    public async Task DeleteGroupAsync(string groupId) =>
        (await SendAsync(HttpMethod.Delete, $"groups/{Uri.EscapeDataString(groupId)}")).Dispose();

    public async Task<List<AdminUser>> GetGroupMembersAsync(string groupId) =>
        (await GetAsync<List<UserRepresentation>>($"groups/{Uri.EscapeDataString(groupId)}/members")).Select(ToAdminUser).ToList();

    /// <summary>
    /// Membership is set on the user's side of the API, with the group ID in the path.
    /// </summary>
    public async Task AddUserToGroupAsync(string groupId, string userId) =>
        (await SendAsync(HttpMethod.Put, $"users/{Uri.EscapeDataString(userId)}/groups/{Uri.EscapeDataString(groupId)}")).Dispose();

    public async Task RemoveUserFromGroupAsync(string groupId, string userId) =>
        (await SendAsync(HttpMethod.Delete, $"users/{Uri.EscapeDataString(userId)}/groups/{Uri.EscapeDataString(groupId)}")).Dispose();

    public Task<List<AdminRole>> GetGroupRolesAsync(string groupId) =>
        GetRoleMappingsAsync($"groups/{Uri.EscapeDataString(groupId)}");

    public Task AssignGroupRolesAsync(string groupId, List<string> roleIds) =>
        SendRoleMappingsAsync(HttpMethod.Post, $"groups/{Uri.EscapeDataString(groupId)}", roleIds);

    public Task RemoveGroupRolesAsync(string groupId, List<string> roleIds) =>
        SendRoleMappingsAsync(HttpMethod.Delete, $"groups/{Uri.EscapeDataString(groupId)}", roleIds);

    // ==================== HTTP ====================

    private async Task<List<AdminRole>> GetRoleMappingsAsync(string owner) =>
        (await GetAsync<List<RoleRepresentation>>($"{owner}/role-mappings/realm")).Select(ToAdminRole).ToList();

    private async Task SendRoleMappingsAsync(HttpMethod method, string owner, List<string> roleIds)
    {
        // Mapping endpoints take role representations rather than IDs, so the realm's roles are
        // listed and each ID resolved; ToList makes an unknown ID throw NotFound before the
        // mapping request is sent.
        var roles = await GetAsync<List<RoleRepresentation>>("roles");
        var mapped = roleIds.Select(id => roles.FirstOrDefault(r => r.Id == id)
            ?? throw new AdminProviderException($"Role '{id}' not found", System.Net.HttpStatusCode.NotFound)).ToList();
        (await SendAsync(method, $"{owner}/role-mappings/realm", mapped)).Dispose();
    }

    private async Task<T> GetAsync<T>(string path)
    {
        using var response = await SendAsync(HttpMethod.Get, path);
        // The body is read before the using block disposes the response.
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions))!;
    }

    private async Task<T?> GetOrNullAsync<T>(string path) where T : class
    {
        try
        {
            // Only a not-found error becomes null; any other failure propagates.
            return await GetAsync<T>(path);
        }
        catch (AdminProviderException ex) when (ex.IsNotFoundError)
        {
            return null;
        }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
    {
        // The request is disposed when this method returns, but the response is returned open and
        // is the caller's to dispose.
        using var request = new HttpRequestMessage(method, $"{BaseUrl}/admin/realms/{Uri.EscapeDataString(Realm)}/{path}");
        var token = await GetAccessTokenAsync();
        // A null or empty token sends the request without an Authorization header.
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null)
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);

        var response = await _httpClient.SendAsync(request);
        // On failure EnsureSuccessAsync disposes the response and throws, so callers only receive
        // successful responses.
        await EnsureSuccessAsync(response, $"Keycloak {method} {path} failed");
        return response;
    }

    /// <summary>
    /// The admin token for <see cref="AdminServer.Auth"/>; also used by BrinoRexClientProvisioner.
    /// </summary>
    internal async Task<string?> GetAccessTokenAsync()
    {
        var auth = _server.Auth;
        // A bearer token is returned as configured, with no caching or renewal.
        if (auth.Method == AuthMethod.Bearer)
            return auth.Token;
        // Any method other than password and client credentials uses the signed-in user's token,
        // or none when there is no identity service.
        if (auth.Method != AuthMethod.Password && auth.Method != AuthMethod.ClientCredentials)
            return _identityService == null ? null : await _identityService.GetAccessTokenAsync();
        // A cached token is reused until its expiry time.
        if (_token != null && DateTimeOffset.UtcNow < _tokenExpiresAt)
            return _token;

        // Password sign-in defaults the client to "admin-cli"; missing credentials are sent as
        // empty strings.
        var form = auth.Method == AuthMethod.Password
            ? new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["client_id"] = auth.ClientId ?? "admin-cli",
                ["username"] = auth.Username ?? "",
                ["password"] = auth.Password ?? ""
            }
            : new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = auth.ClientId ?? "",
                ["client_secret"] = auth.ClientSecret ?? ""
            };
        // Sign-in goes to the Auth realm's token endpoint, defaulting to "master", which need not
        // be the managed realm.
        var tokenUrl = $"{BaseUrl}/realms/{Uri.EscapeDataString(auth.Realm ?? "master")}/protocol/openid-connect/token";
        using var response = await _httpClient.PostAsync(tokenUrl, new FormUrlEncodedContent(form));
        await EnsureSuccessAsync(response, "Keycloak sign-in failed");

        var tokenResponse = await response.Content.ReadFromJsonAsync<JsonElement>();
        _token = tokenResponse.GetProperty("access_token").GetString();
        // Expiry is brought forward by 10 seconds so a token is not sent at the very end of its
        // life: expires_in 300 keeps it for 290 seconds; without expires_in, 60 gives 50.
        _tokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(
            (tokenResponse.TryGetProperty("expires_in", out var expiresIn) ? expiresIn.GetInt32() : 60) - 10);
        return _token;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string message)
    {
        if (response.IsSuccessStatusCode)
            return;

        // The body is read for the exception before the response is disposed; the status code
        // stays readable afterwards.
        var body = await response.Content.ReadAsStringAsync();
        response.Dispose();
        throw new AdminProviderException($"{message}: {(int)response.StatusCode} {response.StatusCode}", response.StatusCode, body);
    }

    /// <summary>
    /// Takes the last path segment of Location: ".../users/7f3a/" gives "7f3a"; a response without
    /// Location yields null.
    /// </summary>
    private static string? CreatedId(HttpResponseMessage response) =>
        response.Headers.Location?.OriginalString.TrimEnd('/').Split('/')[^1];

    // ==================== Mapping ====================

    private static AdminUser ToAdminUser(UserRepresentation user)
    {
        // Joins the non-empty first and last names: "Ada" and null give "Ada", and both missing
        // give an empty string, stored as a null display name.
        var name = string.Join(" ", new[] { user.FirstName, user.LastName }.Where(n => !string.IsNullOrEmpty(n)));
        // Missing enabled and email-verified flags default to true and false; CreatedTimestamp
        // counts Unix milliseconds.
        return new AdminUser
        {
            Id = user.Id ?? "",
            Username = user.Username,
            Email = user.Email,
            FirstName = user.FirstName,
            LastName = user.LastName,
            DisplayName = name.Length > 0 ? name : null,
            Enabled = user.Enabled ?? true,
            EmailVerified = user.EmailVerified ?? false,
            CreatedAt = user.CreatedTimestamp is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null,
            Attributes = user.Attributes ?? []
        };
    }

    /// <summary>
    /// Only these fields are sent; the ID goes in the URL for updates and is read back from
    /// Location after creation.
    /// </summary>
    private static UserRepresentation ToRepresentation(AdminUser user) => new()
    {
        Username = user.Username,
        Email = user.Email,
        FirstName = user.FirstName,
        LastName = user.LastName,
        Enabled = user.Enabled,
        EmailVerified = user.EmailVerified,
        Attributes = user.Attributes
    };

    /// <summary>
    /// Only the ID, name and description are mapped, so display name, permissions and the system
    /// flag stay at their defaults.
    /// </summary>
    private static AdminRole ToAdminRole(RoleRepresentation role) => new()
    {
        Id = role.Id ?? "",
        Name = role.Name ?? "",
        Description = role.Description
    };

    /// <summary>
    /// The server's parentId wins over the one passed down; SubGroupCount uses the reported count,
    /// else the number of embedded subgroups, else 0.
    /// </summary>
    private static AdminGroup ToAdminGroup(GroupRepresentation group, string? parentId) => new()
    {
        Id = group.Id ?? "",
        Name = group.Name ?? "",
        Path = group.Path ?? "",
        ParentId = group.ParentId ?? parentId,
        SubGroupCount = group.SubGroupCount ?? group.SubGroups?.Count ?? 0,
        SubGroups = group.SubGroups?.Select(g => ToAdminGroup(g, group.Id)).ToList() ?? [],
        Roles = group.RealmRoles ?? [],
        Attributes = group.Attributes ?? []
    };

    /// <summary>
    /// JSON shapes of the admin API, bound by camelCase names; every field is nullable, so absent
    /// values stay absent both when read and when written.
    /// </summary>
    private sealed class UserRepresentation
    {
        public string? Id { get; set; }
        public string? Username { get; set; }
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public bool? Enabled { get; set; }
        public bool? EmailVerified { get; set; }
        public long? CreatedTimestamp { get; set; }
        public Dictionary<string, List<string>>? Attributes { get; set; }
    }

    private sealed class RoleRepresentation
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
    }

    private sealed class GroupRepresentation
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Path { get; set; }
        public string? ParentId { get; set; }
        public int? SubGroupCount { get; set; }
        public List<GroupRepresentation>? SubGroups { get; set; }
        public List<string>? RealmRoles { get; set; }
        public Dictionary<string, List<string>>? Attributes { get; set; }
    }

    /// <summary>
    /// Serialised as type, value and temporary for the reset-password body.
    /// </summary>
    private sealed record CredentialRepresentation(string Type, string Value, bool Temporary);
}
