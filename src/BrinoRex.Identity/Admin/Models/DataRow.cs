/*
 * Immutable row of JSON text with its user, source and timestamps, where ServerTs and DeletedTs
 * may be null.
 */
using System;

namespace BrinoRex.Identity.Admin.Models;

public record DataRow(string RowId, string UserId, string DataJson, DateTime Ts, DateTime? ServerTs, DateTime? DeletedTs, string Source);
