/*
 * Declares async reads and writes against a data server, which each call addresses through the
 * base URL it is given. The calls cover namespaces, tables, managed table definitions, sync
 * schemas, rows with their history, per-user summaries and export. Authorization failure shows up
 * as a flag, next to a method that clears request state.
 */
namespace BrinoRex.Identity.Admin.Services;

using BrinoRex.Identity.Admin.Models;

public interface IDataServerAdminService
{
    bool HasAuthorizationError { get; }

    void ClearRequestState();

    Task<DataServerOverview> GetOverviewAsync(string baseUrl);

    Task<List<NamespaceInfo>> GetNamespacesAsync(string baseUrl);

    Task<List<TableInfo>> GetTablesAsync(string baseUrl, string ns);

    Task<ManagedTableDefinitionInfo?> GetManagedTableDefinitionAsync(string baseUrl, string ns, string table);

    Task<ManagedTableDefinitionInfo?> UpsertManagedTableAsync(string baseUrl, ManagedTableUpsertRequest request);

    Task DeleteManagedTableAsync(string baseUrl, string ns, string table);

    Task<List<SyncSchemaCatalogItemInfo>> GetSyncSchemaCatalogAsync(string baseUrl);

    Task<List<InstalledSyncSchemaManifestInfo>> GetInstalledSyncSchemasAsync(string baseUrl);

    Task<SyncSchemaInstallResult?> InstallSyncSchemaAsync(string baseUrl, SyncSchemaInstallRequest request);

    Task<List<TableUserInfo>> GetTableUsersAsync(string baseUrl, string ns, string table);

    Task<DataPagedResult> GetDataAsync(string baseUrl, string ns, string table, DataQueryOptions query);

    Task<DataRow?> GetDataRowAsync(string baseUrl, string ns, string table, string rowId, string userId);

    Task<List<DataHistoryRow>> GetDataHistoryAsync(string baseUrl, string ns, string table, string rowId, string userId);

    /// <summary>
    /// Unlike the other members, this one takes a shared-profile API URL rather than the data
    /// server base URL. It looks up many user IDs in one call.
    /// </summary>
    Task<List<SharedProfileLookupResult>> LookupSharedProfilesAsync(string sharedProfileApiUrl, IEnumerable<string> userIds);

    Task<UserDataSummary> GetUserSummaryAsync(string baseUrl, string userId);

    /// <summary>
    /// Returns raw bytes for the same namespace, table and query shape that GetDataAsync pages
    /// through.
    /// </summary>
    Task<byte[]> ExportDataAsync(string baseUrl, string ns, string table, DataQueryOptions query);
}
