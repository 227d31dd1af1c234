using System;
using System.Collections.Generic;

namespace BrinoRex.Identity.Admin.Models;

/// <summary>
/// Read-only projection of a managed table definition.
/// </summary>
public record ManagedTableDefinitionInfo(
    string Namespace,
    string TableName,
    string Scope,
    string? SharedPolicy,
    int SchemaVersion,
    string? PhysicalSchema,
    string PhysicalTable,
    string? DisplayName,
    string? Description,
    string MergeStrategy,
    bool SoftDelete,
    bool ClockProtection,
    string? PrimaryDisplayField,
    List<string>? SearchableFields,
    List<string>? AdditiveFields,
    string? DefaultSortField,
    bool DefaultSortDescending,
    string? SchemaHint,
    string? ExtrasSchema,
    string HistoryMode,
    List<TableColumnInfo>? ColumnDefinitions,
    List<TableIndexInfo>? IndexDefinitions,
    DateTime CreatedAt,
    DateTime UpdatedAt);
