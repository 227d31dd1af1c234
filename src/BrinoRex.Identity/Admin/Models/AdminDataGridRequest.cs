/*
 * Describes a grid query with start index, optional count, sort field and direction.
 */
namespace BrinoRex.Identity.Admin.Models;

public record AdminDataGridRequest(int StartIndex, int? Count, string SortField, bool SortDescending);
