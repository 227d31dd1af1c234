/*
 * Immutable records that describe a data table's settings, row counts, searchable and sortable
 * fields, and optionally its columns and physical location, plus a separate record describing one
 * index.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace BrinoRex.Identity.Admin.Models;

/// <summary>
/// Record equality compares ColumnNames by list reference, not by its contents.
/// </summary>
public record TableIndexInfo(
    string Name,
    List<string> ColumnNames,
    string Method,
    bool Unique);

/// <summary>
/// The last four parameters default to null, so callers can leave out column definitions, physical
/// schema, physical table and scope.
/// </summary>
public record TableInfo(
    string TableName,
    string DisplayName,
    string Description,
    string MergeStrategy,
    int UserCount,
    long UserDataRows,
    long AppDataRows,
    bool SoftDelete,
    bool ClockProtection,
    string PrimaryDisplayField,
    List<string> SearchableFields,
    List<string> AdditiveFields,
    string DefaultSortField,
    bool DefaultSortDescending,
    List<QueryableFieldInfo> QueryableFields,
    string SchemaHint,
    DateTime? LastModified,
    List<TableColumnInfo>? ColumnDefinitions = null,
    string? PhysicalSchema = null,
    string? PhysicalTable = null,
    string? Scope = null);
