/*
 * Two immutable positional records carry data: one gathers a managed table's settings with its
 * column and index definitions, the other describes one sync schema catalog entry.
 */
using System.Collections.Generic;

namespace BrinoRex.Identity.Admin.Models;

/// <summary>
/// SchemaVersion is the only optional parameter and defaults to null when omitted.
/// </summary>
public record ManagedTableUpsertRequest(
    string Namespace,
    string TableName,
    string Scope,
    string SharedPolicy,
    string DisplayName,
    string Description,
    string MergeStrategy,
    bool SoftDelete,
    bool ClockProtection,
    string PrimaryDisplayField,
    List<string> SearchableFields,
    List<string> AdditiveFields,
    string DefaultSortField,
    bool DefaultSortDescending,
    string SchemaHint,
    string ExtrasSchema,
    string HistoryMode,
    List<TableColumnInfo> ColumnDefinitions,
    List<TableIndexInfo> IndexDefinitions,
    int? SchemaVersion = null);

/// <summary>
/// Nothing here ties Installed, InstalledVersion and UpgradeAvailable together, so their
/// consistency rests on whoever builds the record.
/// </summary>
public record SyncSchemaCatalogItemInfo(
    string ManifestId,
    string Namespace,
    int Version,
    string DisplayName,
    string Description,
    int TableCount,
    bool Installed,
    int? InstalledVersion,
    string InstalledFingerprint,
    bool UpgradeAvailable);
