/*
 * Carries a collection of data rows alongside a separate long total count.
 */
using System.Collections.Generic;

namespace BrinoRex.Identity.Admin.Models;

public record AdminDataGridPage(ICollection<DataRow> Items, long TotalCount);
