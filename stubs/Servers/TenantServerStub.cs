// Stand-in for the BrinoRex tenant API: tenants and their members, kept in memory.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Builder;

namespace BrinoRex.Stubs.Servers;

/// <summary>
/// Tenant API endpoints, under <see cref="BasePath"/>.
/// </summary>
public static class TenantServerStub
{
    /// <summary>
    /// Base path of the tenant API on the stand-in.
    /// </summary>
    public const string BasePath = "/api/tenants";

    private sealed record NewTenant(string Name, string? DisplayName);
    private sealed record NewMember(string UserId, List<string>? Roles);
    private sealed record Owner(string UserId);

    private sealed class Entry
    {
        public required JsonObject Tenant { get; set; }
        public List<JsonObject> Members { get; } = new();
        public JsonObject? Member(string userId) =>
            Members.FirstOrDefault(m => string.Equals((string?)m["userId"], userId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps the tenant API endpoints onto <paramref name="tenants"/>.
    /// </summary>
    public static void Map(RouteGroupBuilder tenants)
    {
        var store = new Dictionary<string, Entry>();

        IResult With(string tenantId, Func<Entry, IResult> action)
        {
            lock (store)
                return store.TryGetValue(tenantId, out var entry) ? action(entry) : Results.NotFound();
        }

        tenants.MapPost("/", (NewTenant body) =>
        {
            var tenant = new JsonObject
            {
                ["tenantId"] = Guid.NewGuid().ToString("N"),
                ["name"] = body.Name,
                ["displayName"] = body.DisplayName,
                ["metadata"] = new JsonObject()
            };
            lock (store)
                store[(string)tenant["tenantId"]!] = new Entry { Tenant = tenant };
            return Results.Json(tenant, statusCode: StatusCodes.Status201Created);
        });
        tenants.MapGet("/", (int? skip, int? take) =>
        {
            lock (store)
                return Results.Json(store.Values.Select(e => e.Tenant).OrderBy(t => (string?)t["name"])
                    .Skip(skip ?? 0).Take(take ?? 100).ToList());
        });
        tenants.MapGet("/{tenantId}", (string tenantId) => With(tenantId, e => Results.Json(e.Tenant)));
        tenants.MapPut("/{tenantId}", (string tenantId, JsonObject body) => With(tenantId, e =>
        {
            body["tenantId"] = tenantId;
            e.Tenant = body;
            return Results.NoContent();
        }));
        tenants.MapDelete("/{tenantId}", (string tenantId) =>
        {
            lock (store)
                return store.Remove(tenantId) ? Results.NoContent() : Results.NotFound();
        });

        tenants.MapGet("/{tenantId}/members", (string tenantId) => With(tenantId, e => Results.Json(e.Members)));
        tenants.MapPost("/{tenantId}/members", (string tenantId, NewMember body) => With(tenantId, e =>
        {
            if (e.Member(body.UserId) != null)
                return Results.Conflict();
            e.Members.Add(new JsonObject
            {
                ["userId"] = body.UserId,
                ["roles"] = new JsonArray((body.Roles ?? ["member"]).Select(r => (JsonNode?)r).ToArray()),
                ["isOwner"] = false,
                ["joinedAt"] = DateTimeOffset.UtcNow
            });
            return Results.NoContent();
        }));
        tenants.MapDelete("/{tenantId}/members/{userId}", (string tenantId, string userId) => With(tenantId, e =>
        {
            var member = e.Member(userId);
            if (member == null)
                return Results.NotFound();
            if ((bool?)member["isOwner"] == true)
                return Results.Conflict();
            e.Members.Remove(member);
            return Results.NoContent();
        }));
        tenants.MapPut("/{tenantId}/members/{userId}/roles", (string tenantId, string userId, List<string> roles) => With(tenantId, e =>
        {
            var member = e.Member(userId);
            if (member == null)
                return Results.NotFound();
            member["roles"] = new JsonArray(roles.Select(r => (JsonNode?)r).ToArray());
            return Results.NoContent();
        }));
        tenants.MapPut("/{tenantId}/owner", (string tenantId, Owner body) => With(tenantId, e =>
        {
            foreach (var member in e.Members)
                member["isOwner"] = string.Equals((string?)member["userId"], body.UserId, StringComparison.OrdinalIgnoreCase);
            return Results.NoContent();
        }));
    }
}
