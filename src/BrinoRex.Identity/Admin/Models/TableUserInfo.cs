/*
 * Per-user summary holding a row count and an optional last-modified time.
 */
using System;

namespace BrinoRex.Identity.Admin.Models;

public record TableUserInfo(string UserId, int RowCount, DateTime? LastModified);
