/*
 * Immutable records hold event occurrences, their attribute values, event schemes and folders as
 * plain data, compared by value.
 */
namespace Selravo.Connect.InfoHub.Client;

/// <summary>
/// Only Id, the period and Attributes are required; the other fields default to null, except
/// Preferred, which defaults to true, and Version, which defaults to 1.
/// </summary>
public sealed record InfoHubEventOccurrence(
    long Id,
    DateTimeOffset PeriodStart,
    DateTimeOffset? PeriodEnd,
    IReadOnlyList<InfoHubEventAttributeValue> Attributes,
    long? Index = null,
    int? QualityStart = null,
    int? QualityEnd = null,
    bool Preferred = true,
    int Version = 1,
    double? Duration = null,
    IReadOnlyList<InfoHubComment>? Comments = null,
    InfoHubUser? User = null);

public sealed record InfoHubEventAttributeValue(
    long AttributeId,
    string Name,
    string Value);

public sealed record InfoHubEventScheme(
    int Id,
    string Name,
    IReadOnlyList<InfoHubEventAttribute>? Attributes = null);

public sealed record InfoHubFolder(int Id, string Name);

public sealed record InfoHubInformationFolder(int Id, string Name);
