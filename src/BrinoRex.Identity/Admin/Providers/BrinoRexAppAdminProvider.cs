/*
 * Implements IAdminProvider by turning user, role, role-assignment and password operations into
 * JSON calls against an HTTP admin API under /admin on the configured server. Every public
 * operation builds its request through CreateRequestAsync, which joins the trimmed base URL with a
 * path and attaches authorization from the server's Auth settings. The request then goes to one of
 * the SendAsync overloads, which route failed responses through EnsureSuccessAsync into a
 * BrinoRexAppApiException. Static mapping methods at the end convert the StandardApi wire types
 * into the provider models. Group operations make no HTTP calls: reads return empty results and
 * writes throw AdminProviderException.
 */
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.StandardApi;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrinoRex.Identity.Admin.Providers
{
    /// <summary>
    /// Admin provider for BrinoRex Apps using the Standard Admin API.
    /// This is the default provider for apps built with the BrinoRex framework.
    /// </summary>
    public class BrinoRexAppAdminProvider : IAdminProvider
    {
        /// <summary>
        /// Shared client for every call; requests carry absolute URLs, so any BaseAddress set on it
        /// is not relied on.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Source of the base URL and of the Auth settings, which are read again for each request.
        /// </summary>
        private readonly AdminServer _server;
        /// <summary>
        /// Used both to serialize request bodies, with camelCase names, and to read responses and
        /// error bodies, with names matched case-insensitively.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Holds the first successful /admin/info result and stays null until then.
        /// </summary>
        private ServerInfoResponse? _serverInfo;

        public BrinoRexAppAdminProvider(HttpClient httpClient, AdminServer server)
        {
            _httpClient = httpClient;
            _server = server;
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
        }

        public ServerType SupportedType => ServerType.BrinoRexApp;
        public AdminServer Server => _server;

        /// <summary>
        /// Gets the server's base URL without a trailing slash.
        /// </summary>
        private string GetBaseUrl() => _server.BaseUrl.TrimEnd('/');

        /// <summary>
        /// Creates an HTTP request with the server's base URL and authentication.
        /// </summary>
        private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string endpoint)
        {
            // GetBaseUrl trims trailing slashes and every endpoint starts with '/', so a base of
            // 'x/' with '/admin/info' gives 'x/admin/info' without a double slash.
            var request = new HttpRequestMessage(method, GetBaseUrl() + endpoint);
            // The Authorization header is set once, here; callers attach Content afterwards, which
            // leaves the header untouched.
            await AddAuthorizationAsync(request);
            return request;
        }

        /// <summary>
        /// Adds authorization header to the request.
        /// </summary>
        private async Task AddAuthorizationAsync(HttpRequestMessage request)
        {
            // Each method sets at most one Authorization header. When its required values are
            // empty, the request goes out with no header instead of failing, and the same happens
            // for AuthMethod.None or any unmatched value.
            switch (_server.Auth.Method)
            {
                case AuthMethod.Bearer:
                    if (!string.IsNullOrEmpty(_server.Auth.Token))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                            "Bearer", _server.Auth.Token);
                    }
                    break;

                case AuthMethod.Basic:
                    if (!string.IsNullOrEmpty(_server.Auth.Username) && !string.IsNullOrEmpty(_server.Auth.Password))
                    {
                        // Credentials are 'username:password' encoded as UTF-8 and then Base64;
                        // for example 'u:p' becomes 'dTpw'. Both parts must be non-empty or no
                        // header is added.
                        var credentials = Convert.ToBase64String(
                            System.Text.Encoding.UTF8.GetBytes($"{_server.Auth.Username}:{_server.Auth.Password}"));
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                            "Basic", credentials);
                    }
                    break;

                case AuthMethod.ClientCredentials:
                    // The token is sent with the Bearer scheme; a null or empty result leaves the
                    // request without authorization.
                    var token = await GetClientCredentialsTokenAsync();
                    if (!string.IsNullOrEmpty(token))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                            "Bearer", token);
                    }
                    break;

                case AuthMethod.None:
                    // No authentication
                    break;
            }
        }

        /// <summary>
        /// Gets an access token using client credentials flow.
        /// </summary>
        private async Task<string?> GetClientCredentialsTokenAsync()
        {
            // Without both a client id and a secret, no token is produced and the caller sends no
            // header.
            if (string.IsNullOrEmpty(_server.Auth.ClientId) ||
                string.IsNullOrEmpty(_server.Auth.ClientSecret))
            {
                return null;
            }

            await Task.CompletedTask;
            return null;
        }

        /// <summary>
        /// Sends an HTTP request and returns the deserialized response.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken = default)
        {
            // The status is checked before any body is read, so a failed call never reaches
            // deserialization into T.
            var response = await _httpClient.SendAsync(request, cancellationToken);
            
            await EnsureSuccessAsync(response);
            
            // A body of JSON null deserializes to null and becomes an InvalidOperationException,
            // so callers get either a non-null T or an exception.
            var result = await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken);
            return result ?? throw new InvalidOperationException("Response was null");
        }

        /// <summary>
        /// Sends an HTTP request without returning a response body.
        /// </summary>
        private async Task SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
        {
            // Used for calls whose reply body is ignored; only the status is checked, so an empty
            // body is accepted.
            var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response);
        }

        /// <summary>
        /// Ensures the response was successful, throwing an exception otherwise.
        /// </summary>
        private async Task EnsureSuccessAsync(HttpResponseMessage response)
        {
            // Does nothing for 2xx responses; every other status ends in a BrinoRexAppApiException
            // carrying that status code.
            if (!response.IsSuccessStatusCode)
            {
                // The body is read as text once, so it can be parsed as an ErrorResponse and also
                // be quoted in the fallback message if parsing fails.
                var errorContent = await response.Content.ReadAsStringAsync();
                ErrorResponse? error = null;
                
                try
                {
                    // A body that is not valid JSON, such as an empty body or a plain-text page,
                    // raises an exception that is swallowed here, leaving error null.
                    error = JsonSerializer.Deserialize<ErrorResponse>(errorContent, _jsonOptions);
                }
                catch
                {
                    // Ignore deserialization errors, use error content as message
                }
                
                if (error != null)
                {
                    throw new BrinoRexAppApiException(
                        response.StatusCode, error.Code, error.Message, error.Details);
                }
                
                // The fallback keeps the numeric status and the raw body. For example, a 502 with
                // body 'Bad Gateway' gives the message 'Request failed with status 502: Bad
                // Gateway' and code UNKNOWN_ERROR, with no details.
                throw new BrinoRexAppApiException(
                    response.StatusCode, "UNKNOWN_ERROR",
                    $"Request failed with status {(int)response.StatusCode}: {errorContent}");
            }
        }

        // ========== Server Info ==========

        public async Task<ServerInfoResponse> GetServerInfoAsync(CancellationToken cancellationToken = default)
        {
            // A cached value is returned without a request for the rest of this instance's life. A
            // failed call stores nothing, so the next call tries again.
            if (_serverInfo != null)
                return _serverInfo;

            var request = await CreateRequestAsync(HttpMethod.Get, "/admin/info");
            _serverInfo = await SendAsync<ServerInfoResponse>(request, cancellationToken);
            return _serverInfo;
        }

        // ========== User Management ==========

        public async Task<PagedResult<AdminUser>> GetUsersAsync(UserQuery query)
        {
            // For example, Page 2, PageSize 20, Search 'a b' and Enabled true give
            // '/admin/users?pageIndex=2&pageSize=20&search=a%20b&enabled=true'.
            var queryParams = new List<string>
            {
                $"pageIndex={query.Page}",
                $"pageSize={query.PageSize}"
            };

            if (!string.IsNullOrEmpty(query.Search))
                queryParams.Add($"search={Uri.EscapeDataString(query.Search)}");
            // bool.ToString gives 'True' or 'False', so it is lowercased to 'true' or 'false' for
            // the query.
            if (query.Enabled.HasValue)
                queryParams.Add($"enabled={query.Enabled.Value.ToString().ToLower()}");
            // sortDesc is sent only together with sortBy; without a SortBy, SortDescending has no
            // effect.
            if (!string.IsNullOrEmpty(query.SortBy))
            {
                queryParams.Add($"sortBy={Uri.EscapeDataString(query.SortBy)}");
                queryParams.Add($"sortDesc={query.SortDescending.ToString().ToLower()}");
            }

            var endpoint = $"/admin/users?{string.Join("&", queryParams)}";
            var request = await CreateRequestAsync(HttpMethod.Get, endpoint);
            // The wire pageIndex is copied back unchanged as Page, so the index numbering the
            // server uses passes straight through to callers.
            var response = await SendAsync<Identity.Admin.StandardApi.PagedResult<Identity.Admin.StandardApi.AdminUser>>(request);

            return new PagedResult<AdminUser>
            {
                Items = response.Items.Select(MapToProviderUser).ToList(),
                TotalCount = response.TotalCount,
                Page = response.PageIndex,
                PageSize = response.PageSize
            };
        }

        public async Task<AdminUser?> GetUserAsync(string userId)
        {
            try
            {
                // Only a 404 becomes null; any other error status still propagates as a
                // BrinoRexAppApiException.
                var request = await CreateRequestAsync(HttpMethod.Get, $"/admin/users/{Uri.EscapeDataString(userId)}");
                var user = await SendAsync<Identity.Admin.StandardApi.AdminUser>(request);
                return MapToProviderUser(user);
            }
            catch (BrinoRexAppApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public async Task<string> CreateUserAsync(AdminUser user)
        {
            // Username falls back to Id and a null Email is sent as an empty string. Multi-valued
            // attributes collapse to their first value, so {"dept": ["a","b"]} sends "a" and an
            // empty list sends "". Null Attributes stay null.
            var createRequest = new CreateUserRequest
            {
                Username = user.Username ?? user.Id,
                Email = user.Email ?? "",
                FirstName = user.FirstName,
                LastName = user.LastName,
                Enabled = user.Enabled,
                Roles = user.Roles,
                Attributes = user.Attributes?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.FirstOrDefault() ?? "")
            };

            var request = await CreateRequestAsync(HttpMethod.Post, "/admin/users");
            request.Content = JsonContent.Create(createRequest, options: _jsonOptions);
            var created = await SendAsync<Identity.Admin.StandardApi.AdminUser>(request);
            // Returns the id assigned in the server's response, which may differ from user.Id.
            return created.Id;
        }

        public async Task UpdateUserAsync(string userId, AdminUser user)
        {
            // Roles are not part of the update body; role changes go through the /roles endpoints.
            // Attributes collapse to their first value, as on create.
            var updateRequest = new UpdateUserRequest
            {
                Email = user.Email,
                FirstName = user.FirstName,
                LastName = user.LastName,
                DisplayName = user.DisplayName,
                AvatarUrl = user.AvatarUrl,
                Enabled = user.Enabled,
                Attributes = user.Attributes?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.FirstOrDefault() ?? "")
            };

            var request = await CreateRequestAsync(HttpMethod.Put, $"/admin/users/{Uri.EscapeDataString(userId)}");
            request.Content = JsonContent.Create(updateRequest, options: _jsonOptions);
            // The returned user is parsed and then discarded, but it must still be non-null JSON
            // or SendAsync<T> throws.
            await SendAsync<Identity.Admin.StandardApi.AdminUser>(request);
        }

        public async Task DeleteUserAsync(string userId)
        {
            var request = await CreateRequestAsync(HttpMethod.Delete, $"/admin/users/{Uri.EscapeDataString(userId)}");
            // Uses the overload that ignores the body, so a 204 or an empty reply counts as
            // success.
            await SendAsync(request);
        }

        public async Task ResetPasswordAsync(string userId, string newPassword, bool temporary = false)
        {
            // Delegates to SetUserPasswordAsync with identical arguments.
            await SetUserPasswordAsync(userId, newPassword, temporary);
        }

        public async Task SetUserEnabledAsync(string userId, bool enabled)
        {
            // Performs a fetch, change and PUT. A missing user raises AdminProviderException here
            // instead of returning null. The PUT resends the fetched fields; attributes survive
            // because the mapping wraps each value in a one-element list and UpdateUserAsync takes
            // that first element back.
            var user = await GetUserAsync(userId);
            if (user == null)
                throw new AdminProviderException($"User {userId} not found");
            
            user.Enabled = enabled;
            await UpdateUserAsync(userId, user);
        }

        // ========== Role Management ==========

        public async Task<List<AdminRole>> GetRolesAsync()
        {
            var request = await CreateRequestAsync(HttpMethod.Get, "/admin/roles");
            var response = await SendAsync<RolesResponse>(request);
            // Reads the Items array of the roles response and maps each entry.
            return response.Items.Select(MapToProviderRole).ToList();
        }

        public async Task<AdminRole?> GetRoleAsync(string roleId)
        {
            try
            {
                var request = await CreateRequestAsync(HttpMethod.Get, $"/admin/roles/{Uri.EscapeDataString(roleId)}");
                // As with users, only a 404 becomes null.
                var role = await SendAsync<Identity.Admin.StandardApi.AdminRole>(request);
                return MapToProviderRole(role);
            }
            catch (BrinoRexAppApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public async Task CreateRoleAsync(AdminRole role)
        {
            // Sends only the name, display name, description and permissions; the server's reply,
            // including any assigned id, is discarded.
            var createRequest = new CreateRoleRequest
            {
                Name = role.Name,
                DisplayName = role.DisplayName,
                Description = role.Description,
                Permissions = role.Permissions
            };

            var request = await CreateRequestAsync(HttpMethod.Post, "/admin/roles");
            request.Content = JsonContent.Create(createRequest, options: _jsonOptions);
            await SendAsync<Identity.Admin.StandardApi.AdminRole>(request);
        }

        public async Task UpdateRoleAsync(string roleId, AdminRole role)
        {
            // Name is not sent, so this update changes only the display name, description and
            // permissions.
            var updateRequest = new UpdateRoleRequest
            {
                DisplayName = role.DisplayName,
                Description = role.Description,
                Permissions = role.Permissions
            };

            var request = await CreateRequestAsync(HttpMethod.Put, $"/admin/roles/{Uri.EscapeDataString(roleId)}");
            request.Content = JsonContent.Create(updateRequest, options: _jsonOptions);
            await SendAsync<Identity.Admin.StandardApi.AdminRole>(request);
        }

        public async Task DeleteRoleAsync(string roleId)
        {
            var request = await CreateRequestAsync(HttpMethod.Delete, $"/admin/roles/{Uri.EscapeDataString(roleId)}");
            await SendAsync(request);
        }

        // ========== User Role Assignment ==========

        public async Task<List<AdminRole>> GetUserRolesAsync(string userId)
        {
            // Reads the Roles array of the response and maps each entry to the provider role type.
            var request = await CreateRequestAsync(HttpMethod.Get, $"/admin/users/{Uri.EscapeDataString(userId)}/roles");
            var response = await SendAsync<UserRolesResponse>(request);
            return response.Roles.Select(MapToProviderRole).ToList();
        }

        public async Task AssignUserRolesAsync(string userId, List<string> roleIds)
        {
            // The PUT replaces the whole role set, so current roles are read first and merged. For
            // example, existing [a, b] with roleIds [b, c] gives [a, b, c].
            var existingRoles = await GetUserRolesAsync(userId);
            var allRoleIds = existingRoles.Select(r => r.Id).Union(roleIds).Distinct().ToList();

            var setRequest = new SetUserRolesRequest { RoleIds = allRoleIds };
            var request = await CreateRequestAsync(HttpMethod.Put, $"/admin/users/{Uri.EscapeDataString(userId)}/roles");
            request.Content = JsonContent.Create(setRequest, options: _jsonOptions);
            // The reply must still be non-null JSON, since it goes through SendAsync<T>.
            await SendAsync<UserRolesResponse>(request);
        }

        public async Task RemoveUserRolesAsync(string userId, List<string> roleIds)
        {
            // Keeps current roles not named in roleIds. For example, existing [a, b, c] with
            // roleIds [b, x] gives [a, c]; ids the user does not hold are ignored.
            var existingRoles = await GetUserRolesAsync(userId);
            var remainingRoleIds = existingRoles
                .Where(r => !roleIds.Contains(r.Id))
                .Select(r => r.Id)
                .ToList();

            var setRequest = new SetUserRolesRequest { RoleIds = remainingRoleIds };
            var request = await CreateRequestAsync(HttpMethod.Put, $"/admin/users/{Uri.EscapeDataString(userId)}/roles");
            request.Content = JsonContent.Create(setRequest, options: _jsonOptions);
            await SendAsync<UserRolesResponse>(request);
        }

        // ========== Password Management ==========

        public async Task SetUserPasswordAsync(string userId, string password, bool temporary = false)
        {
            // The temporary flag is forwarded as given; how the server treats it is not decided
            // here.
            var passwordRequest = new SetPasswordRequest
            {
                Password = password,
                Temporary = temporary
            };

            // POSTs to the user's password endpoint and accepts any success reply without reading
            // its body.
            var request = await CreateRequestAsync(HttpMethod.Post, $"/admin/users/{Uri.EscapeDataString(userId)}/password");
            request.Content = JsonContent.Create(passwordRequest, options: _jsonOptions);
            await SendAsync(request);
        }

        // ========== Group Management ==========
        // Note: The Standard Admin API doesn't currently have group endpoints

        public Task<List<AdminGroup>> GetGroupsAsync() =>
            Task.FromResult(new List<AdminGroup>());

        public Task<AdminGroup?> GetGroupAsync(string groupId) =>
            Task.FromResult<AdminGroup?>(null);

        public Task<List<AdminGroup>> GetGroupChildrenAsync(string groupId) =>
            Task.FromResult(new List<AdminGroup>());

        /// <summary>
        /// Because this member is expression-bodied and not async, the exception is thrown at the
        /// call itself instead of being returned as a faulted Task; the other group write methods
        /// behave the same way.
        /// </summary>
        public Task<string> CreateGroupAsync(AdminGroup group, string? parentId = null) =>
            throw new AdminProviderException("BrinoRex App Standard API does not yet support group management");

        public Task UpdateGroupAsync(string groupId, AdminGroup group) =>
            throw new AdminProviderException("BrinoRex App Standard API does not yet support group management");

        public Task DeleteGroupAsync(string groupId) =>
            throw new AdminProviderException("BrinoRex App Standard API does not yet support group management");

        public Task<List<AdminUser>> GetGroupMembersAsync(string groupId) =>
            Task.FromResult(new List<AdminUser>());

        public Task AddUserToGroupAsync(string groupId, string userId) =>
            throw new AdminProviderException("BrinoRex App Standard API does not yet support group management");

        public Task RemoveUserFromGroupAsync(string groupId, string userId) =>
            throw new AdminProviderException("BrinoRex App Standard API does not yet support group management");

        public Task<List<AdminRole>> GetGroupRolesAsync(string groupId) =>
            Task.FromResult(new List<AdminRole>());

        public Task AssignGroupRolesAsync(string groupId, List<string> roleIds) =>
            throw new AdminProviderException("BrinoRex App Standard API does not yet support group management");

        public Task RemoveGroupRolesAsync(string groupId, List<string> roleIds) =>
            throw new AdminProviderException("BrinoRex App Standard API does not yet support group management");

        // ========== Mapping Methods ==========

        private static AdminUser MapToProviderUser(Identity.Admin.StandardApi.AdminUser user)
        {
            // Timestamps become DateTimeOffset using the DateTime's Kind: UTC values get a zero
            // offset, while local or unspecified ones get the local offset. Each attribute value
            // becomes a one-element list, and null attributes become an empty dictionary.
            return new AdminUser
            {
                Id = user.Id,
                Username = user.Username,
                Email = user.Email,
                FirstName = user.FirstName,
                LastName = user.LastName,
                DisplayName = user.DisplayName,
                AvatarUrl = user.AvatarUrl,
                Enabled = user.Enabled,
                EmailVerified = user.EmailVerified,
                CreatedAt = user.CreatedAt.HasValue ? new DateTimeOffset(user.CreatedAt.Value) : null,
                UpdatedAt = user.UpdatedAt.HasValue ? new DateTimeOffset(user.UpdatedAt.Value) : null,
                Roles = user.Roles,
                Attributes = user.Attributes?.ToDictionary(
                    kvp => kvp.Key, kvp => new List<string> { kvp.Value }) ?? new Dictionary<string, List<string>>()
            };
        }

        /// <summary>
        /// Null permissions become an empty list so callers can enumerate without a null check;
        /// timestamps pass through unchanged.
        /// </summary>
        private static AdminRole MapToProviderRole(Identity.Admin.StandardApi.AdminRole role)
        {
            return new AdminRole
            {
                Id = role.Id,
                Name = role.Name,
                DisplayName = role.DisplayName,
                Description = role.Description,
                Permissions = role.Permissions ?? new List<string>(),
                IsSystem = role.IsSystem,
                CreatedAt = role.CreatedAt,
                UpdatedAt = role.UpdatedAt
            };
        }
    }

    /// <summary>
    /// Exception thrown when a BrinoRex App Standard API request fails.
    /// </summary>
    public class BrinoRexAppApiException : Exception
    {
        /// <summary>
        /// The HTTP status of the failed response.
        /// </summary>
        public System.Net.HttpStatusCode StatusCode { get; }
        /// <summary>
        /// The code from the server's error body, or UNKNOWN_ERROR when the body could not be
        /// parsed.
        /// </summary>
        public string ErrorCode { get; }
        /// <summary>
        /// Extra fields from the error body; null on the fallback path, which passes no details.
        /// </summary>
        public Dictionary<string, object?>? Details { get; }

        public BrinoRexAppApiException(
            System.Net.HttpStatusCode statusCode,
            string errorCode,
            string message,
            Dictionary<string, object?>? details = null)
            : base(message)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
            Details = details;
        }
    }
}
