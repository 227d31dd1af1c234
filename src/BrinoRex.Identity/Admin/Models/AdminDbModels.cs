using System;
using System.Collections.Generic;

namespace BrinoRex.Identity.Admin.Models;

/// <summary>
/// Sync version information with full wire-format precision.
/// </summary>
/// <param name="PhysicalTicksUtc">UTC ticks physical component.</param>
/// <param name="LogicalCounter">Hybrid logical clock counter.</param>
/// <param name="NodeId">Originating node identifier.</param>
public record SyncVersionInfo(
    long PhysicalTicksUtc,
    ushort LogicalCounter,
    uint NodeId);

/// <summary>
/// A single history entry for a data row.
/// </summary>
/// <param name="RowId">Data row identifier.</param>
/// <param name="UserId">Owner user identifier.</param>
/// <param name="ServerRevision">Server revision at this version.</param>
/// <param name="Operation">Operation that produced this version.</param>
/// <param name="RecordedAt">When this history entry was recorded.</param>
/// <param name="SyncVersion">HLC version with full component precision.</param>
/// <param name="ServerTs">Server timestamp when this version was written.</param>
/// <param name="DeletedTs">Deleted timestamp, or null if not deleted.</param>
/// <param name="SnapshotJson">Full snapshot of the sync data fields.</param>
public record DataHistoryRow(
    string RowId,
    string UserId,
    long ServerRevision,
    string Operation,
    DateTime RecordedAt,
    SyncVersionInfo SyncVersion,
    DateTime ServerTs,
    DateTime? DeletedTs,
    string SnapshotJson);

/// <summary>
/// Paginated result with total count for server-side pagination.
/// </summary>
/// <param name="Items">Page items.</param>
/// <param name="TotalCount">Total number of rows matching the filter.</param>
public record DataPagedResult(
    List<DataRow> Items,
    long TotalCount);

/// <summary>
/// A field-level filter with operator selection.
/// </summary>
/// <param name="Field">Field name.</param>
/// <param name="Operator">Filter operator.</param>
/// <param name="Value">Filter value.</param>
public record DataFieldFilter(
    string Field,
    string Operator,
    string Value);

/// <summary>
/// Server query options for paginated and filtered DataRow queries.
/// </summary>
/// <param name="UserId">Filter to a specific user.</param>
/// <param name="RowId">Filter to a specific row.</param>
/// <param name="Source">Filter to a specific source.</param>
/// <param name="SearchText">Global search text.</param>
/// <param name="IncludeDeleted">Whether to include tombstoned rows.</param>
/// <param name="Skip">Number of rows to skip for pagination.</param>
/// <param name="Take">Number of rows to return.</param>
/// <param name="FieldFilters">List of field-level filters with operator selection.</param>
/// <param name="SortField">Field to sort results by.</param>
/// <param name="SortDescending">Sort direction.</param>
public record DataQueryOptions(
    string? UserId = null,
    string? RowId = null,
    string? Source = null,
    string? SearchText = null,
    bool IncludeDeleted = false,
    int Skip = 0,
    int Take = 50,
    List<DataFieldFilter>? FieldFilters = null,
    string? SortField = null,
    bool SortDescending = false);

/// <summary>
/// Complete data dump for a user: profile plus all namespaces with their rows.
/// </summary>
/// <param name="UserId">The user ID.</param>
/// <param name="Profile">The server-side user profile (null if no profile exists).</param>
/// <param name="Namespaces">All registered namespaces with their rows.</param>
public record UserDataSummary(
    string UserId,
    UserProfileInfo? Profile,
    List<UserNamespaceData> Namespaces);

/// <summary>
/// The server-side profile of a user.
/// </summary>
/// <param name="UserId">The user ID.</param>
/// <param name="DisplayName">Display name.</param>
/// <param name="Email">Email address.</param>
public record UserProfileInfo(
    string UserId,
    string? DisplayName,
    string? Email);

/// <summary>
/// The rows a user holds in one namespace.
/// </summary>
/// <param name="Namespace">The namespace.</param>
/// <param name="Rows">The user's rows in the namespace.</param>
public record UserNamespaceData(
    string Namespace,
    List<DataRow> Rows);
