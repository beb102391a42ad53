namespace TelnoNo.Core;

/// <summary>
/// One rule of a <see cref="ServerOrdering"/>, first rule deciding
/// </summary>
public sealed record ServerOrderRule(string Kind, string? Protocol = null, string? Direction = null, string? Placement = null);
