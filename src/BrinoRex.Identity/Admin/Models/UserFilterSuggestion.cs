/*
 * User entry with display name, email and username, where AvatarUrl defaults to null when omitted.
 */
namespace BrinoRex.Identity.Admin.Models;

public record UserFilterSuggestion(string UserId, string DisplayName, string Email, string Username, string? AvatarUrl = null);
