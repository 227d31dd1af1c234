// Stand-in for a Keycloak server: per realm its token endpoint (password and client_credentials grants) and
// discovery document, /admin/serverinfo, and the admin REST routes KeycloakAdminProvider calls (users, realm
// roles, groups, role mappings, group members) and BrinoRexClientProvisioner calls (clients: list, create,
// update). Data lives in memory, one Realm object per realm.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace BrinoRex.Stubs.Servers;

/// <summary>
/// Keycloak endpoints, under <see cref="BasePath"/>. Seeded realms, each with the public client "admin-cli":
/// "master" (user <see cref="AdminUsername"/>, confidential client <see cref="ServiceClientId"/>) and "brinorex".
/// </summary>
public static class KeycloakStub
{
    /// <summary>
    /// Base path of Keycloak on the stand-in.
    /// </summary>
    public const string BasePath = "/keycloak";

    /// <summary>
    /// The master realm's administrator and password.
    /// </summary>
    public const string AdminUsername = "admin", AdminPassword = "admin";

    /// <summary>
    /// The master realm's confidential client and its secret.
    /// </summary>
    public const string ServiceClientId = "admin-service", ServiceClientSecret = "admin-secret";

    /// <summary>
    /// A realm and everything in it.
    /// </summary>
    public sealed class Realm(string name)
    {
        public string Name { get; } = name;
        public Dictionary<string, User> Users { get; } = new();
        public Dictionary<string, Role> Roles { get; } = new();
        public Dictionary<string, Group> Groups { get; } = new();
        public Dictionary<string, Client> Clients { get; } = new();

        public IEnumerable<Group> ChildrenOf(string? parentId) => Groups.Values.Where(g => g.ParentId == parentId);

        public string PathOf(Group group) =>
            (group.ParentId == null ? "" : PathOf(Groups[group.ParentId])) + "/" + group.Name;
    }

    /// <summary>A realm user.</summary>
    public sealed class User
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public string Username { get; set; } = "";
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public bool Enabled { get; set; } = true;
        public bool EmailVerified { get; set; }
        public long CreatedTimestamp { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        public Dictionary<string, List<string>> Attributes { get; set; } = new();
        public string? Password { get; set; }
        public HashSet<string> RoleIds { get; } = new();
        public HashSet<string> GroupIds { get; } = new();
    }

    /// <summary>A realm role.</summary>
    public sealed class Role
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string? Description { get; set; }
    }

    /// <summary>A group (ParentId null for a top-level group).</summary>
    public sealed class Group
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string? ParentId { get; set; }
        public Dictionary<string, List<string>> Attributes { get; set; } = new();
        public HashSet<string> RoleIds { get; } = new();
    }

    /// <summary>A client (Secret null for a public client); Representation keeps the rest of what the admin API set.</summary>
    public sealed class Client
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public JsonObject Representation { get; set; } = new();
        public string ClientId { get; set; } = "";
        public string? Secret { get; set; }
    }

    internal sealed record UserInput(string? Username, string? Email, string? FirstName, string? LastName,
        bool? Enabled, bool? EmailVerified, Dictionary<string, List<string>>? Attributes);
    internal sealed record RoleInput(string? Id, string? Name, string? Description);
    internal sealed record GroupInput(string? Name, Dictionary<string, List<string>>? Attributes);
    internal sealed record CredentialInput(string? Type, string? Value);

    /// <summary>
    /// Maps the Keycloak endpoints onto <paramref name="keycloak"/>.
    /// </summary>
    public static void Map(RouteGroupBuilder keycloak)
    {
        var realms = new[] { "master", "brinorex" }.ToDictionary(name => name, name => new Realm(name));
        foreach (var realm in realms.Values)
            realm.Clients["admin-cli"] = new Client { ClientId = "admin-cli" };
        var administrator = new User { Username = AdminUsername, Password = AdminPassword };
        realms["master"].Users[administrator.Id] = administrator;
        realms["master"].Clients[ServiceClientId] = new Client { ClientId = ServiceClientId, Secret = ServiceClientSecret };
        // Tokens sit in one set shared by all realms and are never removed. Any token, from any
        // realm and any user, opens every admin route. Keycloak issues JWTs that expire after
        // expires_in, and it checks the caller's admin roles.
        var tokens = new HashSet<string>();

        keycloak.MapGet("/realms/{realm}/.well-known/openid-configuration", (string realm, HttpRequest request) =>
        {
            if (!realms.ContainsKey(realm)) return Results.NotFound(new { error = "Realm does not exist" });
            // Only the issuer is returned; Keycloak's discovery document also lists its endpoints,
            // such as token_endpoint and jwks_uri.
            var issuer = $"{request.Scheme}://{request.Host}{BasePath}/realms/{realm}";
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
            });
        });

        keycloak.MapPost("/realms/{realm}/protocol/openid-connect/token", async (string realm, HttpRequest request) =>
        {
            if (!realms.TryGetValue(realm, out var r)) return Results.NotFound(new { error = "Realm does not exist" });
            var form = await request.ReadFormAsync();
            var client = r.Clients.GetValueOrDefault(form["client_id"].ToString());
            var clientOk = client != null && (client.Secret == null || client.Secret == form["client_secret"]);
            // Any known client may use either grant here. Keycloak allows the password grant only
            // where direct access grants are enabled, and client_credentials only for clients with
            // a service account.
            var granted = form["grant_type"].ToString() switch
            {
                "password" => clientOk && r.Users.Values.Any(u => u.Enabled && u.Username == form["username"]
                    && u.Password != null && u.Password == form["password"]),
                "client_credentials" => clientOk && client!.Secret != null,
                _ => false
            };
            if (!granted)
                return Results.Json(new { error = clientOk ? "invalid_grant" : "invalid_client" }, statusCode: 401);
            // An opaque random string with no refresh token, unlike Keycloak's signed JWT access
            // token.
            var token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 300 });
        });

        var authorized = keycloak.MapGroup("/admin").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ") || !tokens.Contains(header["Bearer ".Length..]))
                return Results.Unauthorized();
            if (context.HttpContext.Request.RouteValues["realm"] is string realm && !realms.ContainsKey(realm))
                return Results.NotFound(new { error = "Realm not found." });
            return await next(context);
        });
        // A fixed version string; Keycloak reports its own version and much more system
        // information.
        authorized.MapGet("/serverinfo", () => Results.Json(new { systemInfo = new { version = "stand-in" } }));

        var realmAdmin = authorized.MapGroup("/realms/{realm}");
        MapUsers(realmAdmin, realms);
        MapRoles(realmAdmin, realms);
        MapGroups(realmAdmin, realms);
        MapClients(realmAdmin, realms);
    }

    private static object UserJson(User u) => new
    {
        u.Id, u.Username, u.Email, u.FirstName, u.LastName, u.Enabled, u.EmailVerified, u.CreatedTimestamp, u.Attributes
    };

    private static object RoleJson(Role r) => new { r.Id, r.Name, r.Description };

    private static object GroupJson(Realm r, Group g) => new
    {
        g.Id, g.Name, Path = r.PathOf(g), g.ParentId,
        SubGroupCount = r.ChildrenOf(g.Id).Count(),
        SubGroups = r.ChildrenOf(g.Id).Select(c => GroupJson(r, c)),
        RealmRoles = g.RoleIds.Select(id => r.Roles[id].Name),
        g.Attributes
    };

    private static IResult Created(HttpRequest request, string id) =>
        Results.Created($"{request.Scheme}://{request.Host}{request.PathBase}{request.Path.Value!.TrimEnd('/')}/{id}", null);

    private static void MapUsers(RouteGroupBuilder admin, Dictionary<string, Realm> realms)
    {
        IEnumerable<User> Matching(Realm r, string? search, bool? enabled) => r.Users.Values
            .Where(u => string.IsNullOrEmpty(search) || new[] { u.Username, u.Email, u.FirstName, u.LastName }
                .Any(v => v?.Contains(search, StringComparison.OrdinalIgnoreCase) == true))
            .Where(u => enabled == null || u.Enabled == enabled)
            .OrderBy(u => u.Username, StringComparer.Ordinal);

        // Only search, enabled, first and max are read; Keycloak's other filters, such as username
        // or email, are ignored here.
        admin.MapGet("/users", (string realm, string? search, bool? enabled, int? first, int? max) =>
            Results.Json(Matching(realms[realm], search, enabled).Skip(first ?? 0).Take(max ?? 100).Select(UserJson)));
        admin.MapGet("/users/count", (string realm, string? search, bool? enabled) =>
            Results.Json(Matching(realms[realm], search, enabled).Count()));

        admin.MapPost("/users", (string realm, UserInput input, HttpRequest request) =>
        {
            var r = realms[realm];
            if (string.IsNullOrEmpty(input.Username))
                return Results.BadRequest(new { errorMessage = "User name is missing" });
            // Usernames are stored as given and compared case-sensitively, also at the token
            // endpoint, whereas Keycloak stores them lowercased.
            if (r.Users.Values.Any(u => u.Username == input.Username))
                return Results.Conflict(new { errorMessage = "User exists with same username" });
            // A credentials list in the body is not read, and the user gets no roles; Keycloak
            // sets such passwords and gives each new user the realm's default roles.
            var user = new User { Username = input.Username };
            Apply(user, input);
            r.Users[user.Id] = user;
            return Created(request, user.Id);
        });

        admin.MapGet("/users/{id}", (string realm, string id) =>
            realms[realm].Users.TryGetValue(id, out var u) ? Results.Json(UserJson(u)) : UserNotFound());
        admin.MapPut("/users/{id}", (string realm, string id, UserInput input) =>
        {
            if (!realms[realm].Users.TryGetValue(id, out var u)) return UserNotFound();
            if (input.Username != null) u.Username = input.Username;
            Apply(u, input);
            return Results.NoContent();
        });
        admin.MapDelete("/users/{id}", (string realm, string id) =>
            realms[realm].Users.Remove(id) ? Results.NoContent() : UserNotFound());

        admin.MapPut("/users/{id}/reset-password", (string realm, string id, CredentialInput credential) =>
        {
            if (!realms[realm].Users.TryGetValue(id, out var u)) return UserNotFound();
            if (credential.Type != "password" || string.IsNullOrEmpty(credential.Value))
                return Results.BadRequest(new { error = "invalid credential" });
            u.Password = credential.Value;
            return Results.NoContent();
        });

        admin.MapPut("/users/{id}/groups/{groupId}", (string realm, string id, string groupId) =>
            UserGroup(realms[realm], id, groupId, (u, g) => u.GroupIds.Add(g)));
        admin.MapDelete("/users/{id}/groups/{groupId}", (string realm, string id, string groupId) =>
            UserGroup(realms[realm], id, groupId, (u, g) => u.GroupIds.Remove(g)));

        MapRoleMappings(admin, "/users/{id}", realms, (r, id) => r.Users.GetValueOrDefault(id)?.RoleIds);
    }

    private static IResult UserNotFound() => Results.NotFound(new { error = "User not found" });

    private static void Apply(User user, UserInput input)
    {
        if (input.Email != null) user.Email = input.Email;
        if (input.FirstName != null) user.FirstName = input.FirstName;
        if (input.LastName != null) user.LastName = input.LastName;
        if (input.Enabled != null) user.Enabled = input.Enabled.Value;
        if (input.EmailVerified != null) user.EmailVerified = input.EmailVerified.Value;
        if (input.Attributes != null) user.Attributes = input.Attributes;
    }

    private static IResult UserGroup(Realm r, string userId, string groupId, Action<User, string> change)
    {
        if (!r.Users.TryGetValue(userId, out var user)) return UserNotFound();
        if (!r.Groups.ContainsKey(groupId)) return Results.NotFound(new { error = "Group not found" });
        change(user, groupId);
        return Results.NoContent();
    }

    private static void MapRoleMappings(RouteGroupBuilder admin, string owner, Dictionary<string, Realm> realms,
        Func<Realm, string, HashSet<string>?> roleIdsOf)
    {
        var path = owner + "/role-mappings/realm";
        admin.MapGet(path, (string realm, string id) =>
        {
            var r = realms[realm];
            var roleIds = roleIdsOf(r, id);
            return roleIds == null ? Results.NotFound() : Results.Json(roleIds.Select(rid => RoleJson(r.Roles[rid])));
        });
        IResult Change(string realm, string id, List<RoleInput> roles, Action<HashSet<string>, string> change)
        {
            var r = realms[realm];
            var roleIds = roleIdsOf(r, id);
            if (roleIds == null) return Results.NotFound();
            if (roles.Any(role => role.Id == null || !r.Roles.ContainsKey(role.Id)))
                return Results.NotFound(new { error = "Role not found" });
            foreach (var role in roles) change(roleIds, role.Id!);
            return Results.NoContent();
        }
        admin.MapPost(path, (string realm, string id, List<RoleInput> roles) =>
            Change(realm, id, roles, (set, rid) => set.Add(rid)));
        admin.MapDelete(path, (string realm, string id, [FromBody] List<RoleInput> roles) =>
            Change(realm, id, roles, (set, rid) => set.Remove(rid)));
    }

    private static void MapRoles(RouteGroupBuilder admin, Dictionary<string, Realm> realms)
    {
        admin.MapGet("/roles", (string realm) => Results.Json(realms[realm].Roles.Values.Select(RoleJson)));
        admin.MapPost("/roles", (string realm, RoleInput input, HttpRequest request) =>
        {
            var r = realms[realm];
            if (string.IsNullOrEmpty(input.Name)) return Results.BadRequest(new { errorMessage = "Role name is missing" });
            if (r.Roles.Values.Any(x => x.Name == input.Name))
                return Results.Conflict(new { errorMessage = $"Role with name {input.Name} already exists" });
            var role = new Role { Name = input.Name, Description = input.Description };
            r.Roles[role.Id] = role;
            return Created(request, role.Name);
        });
        admin.MapGet("/roles-by-id/{id}", (string realm, string id) =>
            realms[realm].Roles.TryGetValue(id, out var role) ? Results.Json(RoleJson(role)) : Results.NotFound());
        admin.MapPut("/roles-by-id/{id}", (string realm, string id, RoleInput input) =>
        {
            if (!realms[realm].Roles.TryGetValue(id, out var role)) return Results.NotFound();
            if (input.Name != null) role.Name = input.Name;
            role.Description = input.Description;
            return Results.NoContent();
        });
        admin.MapDelete("/roles-by-id/{id}", (string realm, string id) =>
        {
            var r = realms[realm];
            if (!r.Roles.Remove(id)) return Results.NotFound();
            foreach (var holder in r.Users.Values.Select(u => u.RoleIds).Concat(r.Groups.Values.Select(g => g.RoleIds)))
                holder.Remove(id);
            return Results.NoContent();
        });
    }

    private static void MapGroups(RouteGroupBuilder admin, Dictionary<string, Realm> realms)
    {
        IResult Create(string realm, string? parentId, GroupInput input, HttpRequest request)
        {
            var r = realms[realm];
            if (parentId != null && !r.Groups.ContainsKey(parentId)) return Results.NotFound();
            if (string.IsNullOrEmpty(input.Name)) return Results.BadRequest(new { error = "Group name is missing" });
            if (r.ChildrenOf(parentId).Any(g => g.Name == input.Name))
                return Results.Conflict(new { errorMessage = $"Sibling group named '{input.Name}' already exists." });
            var group = new Group { Name = input.Name, ParentId = parentId, Attributes = input.Attributes ?? new() };
            r.Groups[group.Id] = group;
            return Created(request, group.Id);
        }
        void Delete(Realm r, string id)
        {
            foreach (var child in r.ChildrenOf(id).ToList()) Delete(r, child.Id);
            r.Groups.Remove(id);
            foreach (var user in r.Users.Values) user.GroupIds.Remove(id);
        }

        admin.MapGet("/groups", (string realm) =>
            Results.Json(realms[realm].ChildrenOf(null).Select(g => GroupJson(realms[realm], g))));
        admin.MapPost("/groups", (string realm, GroupInput input, HttpRequest request) => Create(realm, null, input, request));
        admin.MapGet("/groups/{id}", (string realm, string id) =>
            realms[realm].Groups.TryGetValue(id, out var g) ? Results.Json(GroupJson(realms[realm], g)) : Results.NotFound());
        admin.MapPut("/groups/{id}", (string realm, string id, GroupInput input) =>
        {
            if (!realms[realm].Groups.TryGetValue(id, out var g)) return Results.NotFound();
            if (!string.IsNullOrEmpty(input.Name)) g.Name = input.Name;
            if (input.Attributes != null) g.Attributes = input.Attributes;
            return Results.NoContent();
        });
        admin.MapDelete("/groups/{id}", (string realm, string id) =>
        {
            if (!realms[realm].Groups.ContainsKey(id)) return Results.NotFound();
            Delete(realms[realm], id);
            return Results.NoContent();
        });
        admin.MapGet("/groups/{id}/children", (string realm, string id) =>
            realms[realm].Groups.ContainsKey(id)
                ? Results.Json(realms[realm].ChildrenOf(id).Select(g => GroupJson(realms[realm], g)))
                : Results.NotFound());
        admin.MapPost("/groups/{id}/children", (string realm, string id, GroupInput input, HttpRequest request) =>
            Create(realm, id, input, request));
        admin.MapGet("/groups/{id}/members", (string realm, string id) =>
            realms[realm].Groups.ContainsKey(id)
                ? Results.Json(realms[realm].Users.Values.Where(u => u.GroupIds.Contains(id)).Select(UserJson))
                : Results.NotFound());

        MapRoleMappings(admin, "/groups/{id}", realms, (r, id) => r.Groups.GetValueOrDefault(id)?.RoleIds);
    }

    private static JsonObject ClientJson(Client c)
    {
        var json = (JsonObject)c.Representation.DeepClone();
        json["id"] = c.Id;
        json["clientId"] = c.ClientId;
        return json;
    }

    private static void MapClients(RouteGroupBuilder admin, Dictionary<string, Realm> realms)
    {
        admin.MapGet("/clients", (string realm, string? clientId) => Results.Json(realms[realm].Clients.Values
            .Where(c => clientId == null || c.ClientId == clientId).Select(ClientJson)));
        admin.MapPost("/clients", (string realm, JsonObject input, HttpRequest request) =>
        {
            var r = realms[realm];
            var clientId = (string?)input["clientId"];
            if (string.IsNullOrEmpty(clientId)) return Results.BadRequest(new { errorMessage = "Client id is missing" });
            if (r.Clients.ContainsKey(clientId))
                return Results.Conflict(new { errorMessage = $"Client {clientId} already exists" });
            // The body is kept as sent and no secret is generated, so the new client stays public
            // at the token endpoint. Keycloak fills in defaults and generates a secret for a
            // confidential client.
            var client = new Client { ClientId = clientId, Representation = input };
            r.Clients[clientId] = client;
            return Created(request, client.Id);
        });
        admin.MapPut("/clients/{id}", (string realm, string id, JsonObject input) =>
        {
            var r = realms[realm];
            var client = r.Clients.Values.FirstOrDefault(c => c.Id == id);
            if (client == null) return Results.NotFound(new { error = "Could not find client" });
            r.Clients.Remove(client.ClientId);
            client.ClientId = (string?)input["clientId"] ?? client.ClientId;
            client.Representation = input;
            r.Clients[client.ClientId] = client;
            return Results.NoContent();
        });
    }
}
