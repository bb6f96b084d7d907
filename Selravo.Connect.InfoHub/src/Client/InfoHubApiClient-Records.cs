using System;

namespace Selravo.Connect.InfoHub.Client;

/// <summary>
/// Information Hub user.
/// </summary>
public sealed record InfoHubUser(
    string Username,
    string Email,
    string Name);

/// <summary>
/// Discussion comment with its text, timestamp and author.
/// </summary>
public sealed record InfoHubComment(
    string Text,
    DateTimeOffset? At,
    InfoHubUser User);

/// <summary>
/// Parameter limits (high / target / low + exception flags for each side).
/// Limit values may be null when the parameter carries no configured limit.
/// </summary>
public sealed record InfoHubLimit(
    double? High,
    double? Target,
    double? Low,
    bool HighException,
    bool LowException);

/// <summary>
/// Attribute enumeration value.
/// </summary>
public sealed record InfoHubEnumeration(
    int Id,
    string Name,
    string? Description = null,
    string? Type = null);

/// <summary>
/// Enumeration group — a logical bucket of related enumerations.
/// </summary>
public sealed record InfoHubEnumerationGroup(
    int Id,
    string Name,
    string? Description = null);

/// <summary>
/// Event-manifest attribute.
/// </summary>
public sealed record InfoHubEventAttribute(
    int Id,
    string Name);
