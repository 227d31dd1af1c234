// Stand-in for the BrinoRex Data server: its health endpoint and its admin API (overview, namespaces, tables,
// managed-table definitions, sync-schema catalog and installs, table users, row queries, history and export,
// user summaries), on in-memory data seeded with a "notes" namespace. Admin routes want a bearer token.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Builder;

namespace BrinoRex.Stubs.Servers;

/// <summary>
/// Data server endpoints, under <see cref="BasePath"/> (the path ServerProfileService discovers).
/// </summary>
public static class DataServerStub
{
    /// <summary>
    /// Base path of the data server on the stand-in.
    /// </summary>
    public const string BasePath = "/api/data";

    private sealed record Manifest(string Id, string Namespace, int Version, string DisplayName, string[] Tables);

    private sealed record Filter(string Field, string Operator, string Value);

    private sealed record Query(string? UserId, string? RowId, string? Source, string? SearchText, bool IncludeDeleted,
        int Skip, int Take, List<Filter>? FieldFilters, string? SortField, bool SortDescending);

    private sealed class Table(JsonObject definition)
    {
        public JsonObject Definition = definition;
        public List<Row> Rows { get; } = [];
        public string Namespace => (string)Definition["namespace"]!;
        public string Name => (string)Definition["tableName"]!;
        public bool IsUserScope => (string?)Definition["scope"] != "app";
    }

    private sealed class Row(string rowId, string userId)
    {
        public string RowId { get; } = rowId;
        public string UserId { get; } = userId;
        public JsonObject Data = new();
        public string Source = "";
        public DateTime Ts, ServerTs;
        public DateTime? DeletedTs;
        public List<object> History { get; } = [];
        public object Wire => new { RowId, UserId, DataJson = Data.ToJsonString(), Ts, ServerTs, DeletedTs, Source };
    }

    private sealed class Store
    {
        public readonly List<Table> Tables = [];
        public readonly Dictionary<string, (string DisplayName, string Email)> Profiles = new() { ["u1"] = ("Ada", "ada@example.com") };
        public readonly List<Manifest> Catalog =
        [
            new("notes", "notes", 1, "Notes", ["notes"]),
            new("tasks", "tasks", 2, "Tasks", ["items", "lists"]),
        ];
        public readonly Dictionary<string, (Manifest Manifest, DateTime At)> Installed = new();
        private long _revision;

        public Table? Find(string ns, string table) => Tables.FirstOrDefault(t => t.Namespace == ns && t.Name == table);

        /// <summary>Writes a row version and records it in the row's history.</summary>
        public void Write(Table table, string rowId, string userId, string json, bool delete = false)
        {
            var row = table.Rows.FirstOrDefault(r => r.RowId == rowId && r.UserId == userId);
            var operation = row == null ? "insert" : delete ? "delete" : "update";
            row ??= new Row(rowId, userId) { Source = "device" };
            if (operation == "insert") table.Rows.Add(row);
            var now = DateTime.UtcNow;
            (row.Data, row.Ts, row.ServerTs, row.DeletedTs) = ((JsonObject)JsonNode.Parse(json)!, now, now, delete ? now : null);
            row.History.Add(new
            {
                rowId, userId, ServerRevision = ++_revision, operation, RecordedAt = now,
                SyncVersion = new { PhysicalTicksUtc = now.Ticks, LogicalCounter = 0, NodeId = 1 },
                ServerTs = now, row.DeletedTs, SnapshotJson = json,
            });
        }

        /// <summary>Creates the manifest's missing tables and records the install; gives how many it created.</summary>
        public int Install(Manifest manifest)
        {
            var now = DateTime.UtcNow;
            var missing = manifest.Tables.Where(t => Find(manifest.Namespace, t) == null).ToList();
            Tables.AddRange(missing.Select(table => new Table(new JsonObject
            {
                ["namespace"] = manifest.Namespace, ["tableName"] = table, ["scope"] = "user", ["schemaVersion"] = manifest.Version,
                ["physicalSchema"] = manifest.Namespace, ["physicalTable"] = $"{manifest.Namespace}_{table}",
                ["displayName"] = table, ["mergeStrategy"] = "lww", ["softDelete"] = true, ["historyMode"] = "full",
                ["createdAt"] = now, ["updatedAt"] = now,
            })));
            Installed[manifest.Id] = (manifest, now);
            return missing.Count;
        }
    }

    /// <summary>
    /// Maps the data server endpoints onto <paramref name="data"/>.
    /// </summary>
    public static void Map(RouteGroupBuilder data)
    {
        // A running data server answers at its base path as at /health.
        foreach (var path in new[] { "/", "/health" })
            data.MapGet(path, () => Results.Json(new { status = "Healthy", server = "data" }));

        var store = new Store();
        store.Install(store.Catalog[0]);
        var notes = store.Find("notes", "notes")!;
        store.Write(notes, "n1", "u1", """{"title":"Groceries","priority":1}""");
        store.Write(notes, "n1", "u1", """{"title":"Groceries","priority":2}""");
        store.Write(notes, "n2", "u1", """{"title":"Trip","priority":5}""");
        store.Write(notes, "n3", "u2", """{"title":"Gift ideas","priority":3}""");
        store.Write(notes, "n4", "u2", """{"title":"Old","priority":1}""");
        store.Write(notes, "n4", "u2", """{"title":"Old","priority":1}""", delete: true);

        var admin = data.MapGroup("/admin").AddEndpointFilter((context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Bearer ")
                ? next(context)
                : ValueTask.FromResult<object?>(Results.Unauthorized()));

        admin.MapGet("/overview", () => new
        {
            TotalProfiles = store.Profiles.Count,
            TotalNamespaces = store.Tables.Select(t => t.Namespace).Distinct().Count(),
            TotalTables = store.Tables.Count,
            TotalUserDataRows = store.Tables.Where(t => t.IsUserScope).Sum(t => t.Rows.Count),
            TotalAppDataRows = store.Tables.Where(t => !t.IsUserScope).Sum(t => t.Rows.Count),
            DbSizeBytes = store.Tables.SelectMany(t => t.Rows).Sum(r => (long)r.Data.ToJsonString().Length),
        });

        admin.MapGet("/namespaces", () => store.Tables.GroupBy(t => t.Namespace).Select(g => new
        {
            Namespace = g.Key,
            TableCount = g.Count(),
            UserDataRows = g.Where(t => t.IsUserScope).Sum(t => t.Rows.Count),
            AppDataRows = g.Where(t => !t.IsUserScope).Sum(t => t.Rows.Count),
            LastActivity = g.SelectMany(t => t.Rows).Max(r => (DateTime?)r.ServerTs),
        }));

        admin.MapGet("/namespaces/{ns}/tables", (string ns) => store.Tables.Where(t => t.Namespace == ns).Select(t =>
        {
            var info = (JsonObject)t.Definition.DeepClone();
            info["userCount"] = t.Rows.Select(r => r.UserId).Distinct().Count();
            info[t.IsUserScope ? "userDataRows" : "appDataRows"] = t.Rows.Count;
            info["lastModified"] = t.Rows.Max(r => (DateTime?)r.ServerTs);
            return info;
        }));

        admin.MapGet("/managed-tables/{ns}/{table}", (string ns, string table) =>
            store.Find(ns, table) is { } t ? Results.Json(t.Definition) : Results.NotFound());

        admin.MapPut("/managed-tables/{ns}/{table}", (string ns, string table, JsonObject request) =>
        {
            var existing = store.Find(ns, table);
            var now = DateTime.UtcNow;
            request["schemaVersion"] ??= ((int?)existing?.Definition["schemaVersion"] ?? 0) + 1;
            request["physicalSchema"] = ns;
            request["physicalTable"] = $"{ns}_{table}";
            request["createdAt"] = existing?.Definition["createdAt"]?.DeepClone() ?? now;
            request["updatedAt"] = now;
            if (existing == null) store.Tables.Add(new Table(request));
            else existing.Definition = request;
            return request;
        });

        admin.MapDelete("/managed-tables/{ns}/{table}", (string ns, string table) =>
            store.Find(ns, table) is { } t && store.Tables.Remove(t) ? Results.NoContent() : Results.NotFound());

        admin.MapGet("/sync-schemas/catalog", () => store.Catalog.Select(m =>
        {
            var installed = store.Installed.TryGetValue(m.Id, out var i) ? i.Manifest : null;
            return new
            {
                ManifestId = m.Id, m.Namespace, m.Version, m.DisplayName, Description = "", TableCount = m.Tables.Length,
                Installed = installed != null, InstalledVersion = installed?.Version,
                InstalledFingerprint = installed == null ? "" : Fingerprint(installed),
                UpgradeAvailable = installed != null && installed.Version < m.Version,
            };
        }));

        admin.MapGet("/sync-schemas/installed", () => store.Installed.Values.Select(i => new
        {
            ManifestId = i.Manifest.Id, i.Manifest.Namespace, i.Manifest.Version, Fingerprint = Fingerprint(i.Manifest),
            i.Manifest.DisplayName, Description = "", Source = "catalog", TableCount = i.Manifest.Tables.Length,
            CreatedAt = i.At, UpdatedAt = i.At,
        }));

        admin.MapPost("/sync-schemas/install", (JsonObject request) =>
        {
            var manifest = store.Catalog.FirstOrDefault(m => m.Id == (string?)request["manifestId"]);
            if (manifest == null) return Results.NotFound();
            var previous = store.Installed.TryGetValue(manifest.Id, out var i) ? i.Manifest : null;
            var applied = store.Install(manifest);
            return Results.Json(new
            {
                Success = true, ManifestId = manifest.Id, manifest.Namespace, manifest.Version, TablesApplied = applied,
                InstalledNew = previous == null, Upgraded = previous != null && previous.Version < manifest.Version,
                AlreadyCurrent = previous?.Version == manifest.Version, Fingerprint = Fingerprint(manifest),
            });
        });

        var rows = admin.MapGroup("/namespaces/{ns}/tables/{table}");
        rows.MapGet("/users", (string ns, string table) => store.Find(ns, table) is not { } t ? Results.NotFound()
            : Results.Json(t.Rows.GroupBy(r => r.UserId).Select(g => new
            {
                UserId = g.Key, RowCount = g.Count(), LastModified = g.Max(r => r.ServerTs),
            })));

        rows.MapPost("/data/query", (string ns, string table, Query query) =>
        {
            if (store.Find(ns, table) is not { } t) return Results.NotFound();
            var matches = Select(t, query).ToList();
            return Results.Json(new { Items = matches.Skip(query.Skip).Take(query.Take).Select(r => r.Wire), TotalCount = matches.Count });
        });

        rows.MapPost("/data/export", (string ns, string table, Query query) =>
        {
            if (store.Find(ns, table) is not { } t) return Results.NotFound();
            var csv = new StringBuilder("RowId,UserId,Source,Ts,DeletedTs,DataJson\n");
            foreach (var r in Select(t, query))
            {
                csv.AppendJoin(',', new[] { r.RowId, r.UserId, r.Source, r.Ts.ToString("O"), r.DeletedTs?.ToString("O") ?? "", r.Data.ToJsonString() }
                    .Select(v => v.Contains(',') || v.Contains('"') ? $"\"{v.Replace("\"", "\"\"")}\"" : v)).Append('\n');
            }
            return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", $"{ns}-{table}.csv");
        });

        rows.MapGet("/data/{rowId}", (string ns, string table, string rowId, string userId) =>
            store.Find(ns, table)?.Rows.FirstOrDefault(r => r.RowId == rowId && r.UserId == userId) is { } row
                ? Results.Json(row.Wire) : Results.NotFound());

        rows.MapGet("/data/{rowId}/history", (string ns, string table, string rowId, string userId) =>
            store.Find(ns, table)?.Rows.FirstOrDefault(r => r.RowId == rowId && r.UserId == userId) is { } row
                ? Results.Json(row.History) : Results.NotFound());

        admin.MapGet("/users/{userId}/summary", (string userId) => new
        {
            UserId = userId,
            Profile = store.Profiles.TryGetValue(userId, out var p) ? new { UserId = userId, p.DisplayName, p.Email } : null,
            Namespaces = store.Tables.GroupBy(t => t.Namespace).Select(g => new
            {
                Namespace = g.Key,
                Rows = g.SelectMany(t => t.Rows).Where(r => r.UserId == userId).Select(r => r.Wire),
            }),
        });
    }

    /// <summary>
    /// The rows of <paramref name="table"/> that match <paramref name="query"/>, sorted, without paging.
    /// </summary>
    private static IEnumerable<Row> Select(Table table, Query query)
    {
        var matches = table.Rows.Where(r =>
            (query.IncludeDeleted || r.DeletedTs == null) &&
            (query.UserId == null || r.UserId == query.UserId) &&
            (query.RowId == null || r.RowId == query.RowId) &&
            (query.Source == null || r.Source == query.Source) &&
            (query.SearchText == null || r.Data.ToJsonString().Contains(query.SearchText, StringComparison.OrdinalIgnoreCase)) &&
            (query.FieldFilters ?? []).All(f => Compare(r.Data[f.Field], f.Value) is var c && f.Operator switch
            {
                "eq" => c == 0,
                "gt" => c > 0,
                "lt" => c < 0,
                "contains" => r.Data[f.Field]?.ToString().Contains(f.Value, StringComparison.OrdinalIgnoreCase) == true,
                _ => false,
            }));
        if (query.SortField == null) return matches.OrderBy(r => r.ServerTs);
        var sorted = matches.OrderBy(r => r.Data[query.SortField], Comparer<JsonNode?>.Create((a, b) => Compare(a, b?.ToString())));
        return query.SortDescending ? sorted.Reverse() : sorted;
    }

    /// <summary>
    /// Compares a data field with a value: as numbers when both are numbers, else as text.
    /// </summary>
    private static int Compare(JsonNode? field, string? value) =>
        double.TryParse(field?.ToString(), out var a) && double.TryParse(value, out var b)
            ? a.CompareTo(b)
            : string.Compare(field?.ToString(), value, StringComparison.OrdinalIgnoreCase);

    private static string Fingerprint(Manifest manifest) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes($"{manifest.Id}:{manifest.Version}:{string.Join(',', manifest.Tables)}")))[..16];
}
