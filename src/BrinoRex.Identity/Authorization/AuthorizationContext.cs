using BrinoRex.Core.Identity;
using System.Collections.Generic;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Context for authorization evaluation
/// </summary>
public class AuthorizationContext
{
    /// <summary>
    /// The user being authorized
    /// </summary>
    public required ICurrentUser User { get; set; }

    /// <summary>
    /// The resource being accessed (optional)
    /// </summary>
    public object? Resource { get; set; }

    /// <summary>
    /// Type of the resource
    /// </summary>
    public string? ResourceType { get; set; }

    /// <summary>
    /// Action being performed (Read, Write, Delete, etc.)
    /// </summary>
    public string Action { get; set; } = "";

    /// <summary>
    /// Additional data for policy evaluation
    /// </summary>
    public IDictionary<string, object?> Data { get; set; } = new Dictionary<string, object?>();
}
