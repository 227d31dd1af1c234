/*
 * Two immutable records with value equality hold data-server totals and per-namespace counts;
 * LastActivity may be null.
 */
namespace BrinoRex.Identity.Admin.Models;

public record DataServerOverview(
    int TotalProfiles,
    int TotalNamespaces,
    int TotalTables,
    long TotalUserDataRows,
    long TotalAppDataRows,
    long DbSizeBytes);

public record NamespaceInfo(
    string Namespace,
    int TableCount,
    long UserDataRows,
    long AppDataRows,
    DateTime? LastActivity);
