// Stand-in for a BrinoRex App server's Standard Admin API (the routes BrinoRexAppAdminProvider calls):
// server info, users (paged search and sort), roles, user roles and passwords, in memory.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BrinoRex.Stubs.Servers;

/// <summary>
/// BrinoRex App admin endpoints, under <see cref="BasePath"/>. Seeded with the system roles "admin" and "user"
/// and a user "admin" holding the admin role.
/// </summary>
public static class BrinoRexAppServerStub
{
    /// <summary>
    /// Base path of the BrinoRex App server on the stand-in.
    /// </summary>
    public const string BasePath = "/brinorex-app";

    private sealed class User
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Username { get; set; } = "";
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? DisplayName { get; set; }
        public string? AvatarUrl { get; set; }
        public bool Enabled { get; set; } = true;
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
        public DateTime? UpdatedAt { get; set; }
        public Dictionary<string, string> Attributes { get; set; } = new();
        public List<string> RoleIds { get; set; } = new();
        public string? Password { get; set; }
    }

    private sealed class Role
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public List<string> Permissions { get; set; } = new();
        public bool IsSystem { get; set; }
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
        public DateTime? UpdatedAt { get; set; }
    }

    internal sealed record UserInput(string? Username, string? Email, string? FirstName, string? LastName, string? DisplayName,
        string? AvatarUrl, bool? Enabled, List<string>? Roles, Dictionary<string, string>? Attributes);
    internal sealed record RoleInput(string? Name, string? DisplayName, string? Description, List<string>? Permissions);
    internal sealed record RolesInput(List<string>? RoleIds);
    internal sealed record PasswordInput(string? Password);

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { code, message }, statusCode: status);

    /// <summary>
    /// Maps the Standard Admin API onto <paramref name="app"/>.
    /// </summary>
    public static void Map(RouteGroupBuilder app)
    {
        var roles = new List<Role>
        {
            new() { Name = "admin", DisplayName = "Administrator", IsSystem = true, Permissions = ["*"] },
            new() { Name = "user", DisplayName = "User", IsSystem = true }
        };
        var users = new List<User> { new() { Username = "admin", RoleIds = [roles[0].Id] } };

        object UserJson(User u) => new
        {
            u.Id, u.Username, u.Email, u.FirstName, u.LastName, u.DisplayName, u.AvatarUrl, u.Enabled,
            EmailVerified = false, u.CreatedAt, u.UpdatedAt, u.Attributes,
            Roles = roles.Where(r => u.RoleIds.Contains(r.Id)).Select(r => r.Name)
        };
        object UserRolesJson(User u) => new { Roles = roles.Where(r => u.RoleIds.Contains(r.Id)) };
        IResult UserNotFound(string id) => Error(404, "USER_NOT_FOUND", $"User '{id}' not found");
        IResult RoleNotFound(string id) => Error(404, "ROLE_NOT_FOUND", $"Role '{id}' not found");

        var admin = app.MapGroup("/admin");
        admin.MapGet("/info", () => Results.Json(new
        {
            Features = new { Tenants = false, Users = true, Roles = true, PasswordReset = true, UserAttributes = true },
            Limits = new { MaxUsersPerPage = 100, MaxRolesPerUser = 50 }
        }));

        admin.MapGet("/users", (int? pageIndex, int? pageSize, string? search, bool? enabled, string? sortBy, bool? sortDesc) =>
        {
            var matching = users
                .Where(u => string.IsNullOrEmpty(search) || new[] { u.Username, u.Email, u.FirstName, u.LastName, u.DisplayName }
                    .Any(v => v?.Contains(search, StringComparison.OrdinalIgnoreCase) == true))
                .Where(u => enabled == null || u.Enabled == enabled);
            Func<User, object?> key = sortBy?.ToLowerInvariant() switch
            {
                "email" => u => u.Email,
                "displayname" => u => u.DisplayName,
                "createdat" => u => u.CreatedAt,
                _ => u => u.Username
            };
            var sorted = (sortDesc == true ? matching.OrderByDescending(key) : matching.OrderBy(key)).ToList();
            int index = pageIndex ?? 0, size = pageSize ?? 20;
            return Results.Json(new
            {
                Items = sorted.Skip(index * size).Take(size).Select(UserJson),
                TotalCount = sorted.Count,
                PageIndex = index,
                PageSize = size
            });
        });

        admin.MapPost("/users", (UserInput input) =>
        {
            if (string.IsNullOrEmpty(input.Username)) return Error(400, "INVALID_REQUEST", "Username is required");
            if (users.Any(u => u.Username == input.Username))
                return Error(409, "USERNAME_EXISTS", $"Username '{input.Username}' already exists");
            var unknown = input.Roles?.FirstOrDefault(name => roles.All(r => r.Name != name));
            if (unknown != null) return RoleNotFound(unknown);
            var user = new User { Username = input.Username, RoleIds = roles.Where(r => input.Roles?.Contains(r.Name) == true).Select(r => r.Id).ToList() };
            Apply(user, input);
            users.Add(user);
            return Results.Json(UserJson(user), statusCode: 201);
        });
        admin.MapGet("/users/{id}", (string id) =>
            users.FirstOrDefault(u => u.Id == id) is { } u ? Results.Json(UserJson(u)) : UserNotFound(id));
        admin.MapPut("/users/{id}", (string id, UserInput input) =>
        {
            if (users.FirstOrDefault(u => u.Id == id) is not { } user) return UserNotFound(id);
            Apply(user, input);
            user.UpdatedAt = DateTime.UtcNow;
            return Results.Json(UserJson(user));
        });
        admin.MapDelete("/users/{id}", (string id) =>
            users.RemoveAll(u => u.Id == id) > 0 ? Results.NoContent() : UserNotFound(id));
        admin.MapPost("/users/{id}/password", (string id, PasswordInput input) =>
        {
            if (users.FirstOrDefault(u => u.Id == id) is not { } user) return UserNotFound(id);
            if (string.IsNullOrEmpty(input.Password)) return Error(400, "INVALID_REQUEST", "Password is required");
            user.Password = input.Password;
            return Results.NoContent();
        });
        admin.MapGet("/users/{id}/roles", (string id) =>
            users.FirstOrDefault(u => u.Id == id) is { } u ? Results.Json(UserRolesJson(u)) : UserNotFound(id));
        admin.MapPut("/users/{id}/roles", (string id, RolesInput input) =>
        {
            if (users.FirstOrDefault(u => u.Id == id) is not { } user) return UserNotFound(id);
            var wanted = (input.RoleIds ?? []).Select(rid => roles.FirstOrDefault(r => r.Id == rid)).ToList();
            if (wanted.Contains(null)) return Error(404, "ROLE_NOT_FOUND", "A role was not found");
            user.RoleIds = wanted.Select(r => r!.Id).Distinct().ToList();
            return Results.Json(UserRolesJson(user));
        });

        admin.MapGet("/roles", () => Results.Json(new { Items = roles }));
        admin.MapGet("/roles/{id}", (string id) =>
            roles.FirstOrDefault(r => r.Id == id) is { } r ? Results.Json(r) : RoleNotFound(id));
        admin.MapPost("/roles", (RoleInput input) =>
        {
            if (string.IsNullOrEmpty(input.Name)) return Error(400, "INVALID_REQUEST", "Role name is required");
            if (roles.Any(r => r.Name == input.Name)) return Error(409, "ROLE_EXISTS", $"Role '{input.Name}' already exists");
            var role = new Role { Name = input.Name, DisplayName = input.DisplayName, Description = input.Description, Permissions = input.Permissions ?? [] };
            roles.Add(role);
            return Results.Json(role, statusCode: 201);
        });
        admin.MapPut("/roles/{id}", (string id, RoleInput input) =>
        {
            if (roles.FirstOrDefault(r => r.Id == id) is not { } role) return RoleNotFound(id);
            role.DisplayName = input.DisplayName ?? role.DisplayName;
            role.Description = input.Description ?? role.Description;
            role.Permissions = input.Permissions ?? role.Permissions;
            role.UpdatedAt = DateTime.UtcNow;
            return Results.Json(role);
        });
        admin.MapDelete("/roles/{id}", (string id) =>
        {
            if (roles.FirstOrDefault(r => r.Id == id) is not { } role) return RoleNotFound(id);
            if (role.IsSystem) return Error(400, "SYSTEM_ROLE", $"Role '{role.Name}' is a system role");
            roles.Remove(role);
            users.ForEach(u => u.RoleIds.Remove(id));
            return Results.NoContent();
        });
    }

    private static void Apply(User user, UserInput input)
    {
        user.Email = input.Email ?? user.Email;
        user.FirstName = input.FirstName ?? user.FirstName;
        user.LastName = input.LastName ?? user.LastName;
        user.DisplayName = input.DisplayName ?? user.DisplayName;
        user.AvatarUrl = input.AvatarUrl ?? user.AvatarUrl;
        user.Enabled = input.Enabled ?? user.Enabled;
        user.Attributes = input.Attributes ?? user.Attributes;
    }
}
