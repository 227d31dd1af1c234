using System;
using System.Collections.Generic;

namespace BrinoRex.Identity.Admin.Models;

/// <summary>
/// A compact view of one installed sync schema.
/// </summary>
public record InstalledSyncSchemaManifestInfo(
    string ManifestId,
    string Namespace,
    int Version,
    string Fingerprint,
    string DisplayName,
    string Description,
    string Source,
    int TableCount,
    DateTime CreatedAt,
    DateTime UpdatedAt);

/// <summary>
/// Request to install a schema, by manifest id or by manifest JSON.
/// </summary>
public record SyncSchemaInstallRequest(
    string? ManifestId = null,
    string? ManifestJson = null);

/// <summary>
/// Outcome of installing a schema.
/// </summary>
public record SyncSchemaInstallResult(
    bool Success,
    string ManifestId,
    string Namespace,
    int Version,
    int TablesApplied,
    bool InstalledNew,
    bool Upgraded,
    bool AlreadyCurrent,
    string Fingerprint);

/// <summary>
/// A single column defined by a schema table.
/// </summary>
public record TableColumnInfo(
    string FieldKey,
    string ColumnName,
    string StoreType,
    bool Indexed,
    bool Required);

/// <summary>
/// A queryable field entry.
/// </summary>
public record QueryableFieldInfo(
    string FieldKey,
    string ColumnName,
    string StoreType,
    bool Indexed,
    bool Filterable,
    bool Sortable,
    List<string> Operators);
