/*
 * One user's profile fields, where only UserId is non-nullable and every other field may be null.
 */
using System;

namespace BrinoRex.Identity.Admin.Models;

public record SharedProfileLookupResult(
    string UserId,
    string? DisplayName,
    string? Username,
    string? Email,
    string? AvatarUrl,
    DateTimeOffset? UpdatedAt);
