using System.Collections.Generic;

namespace Selravo.Connect.InfoHub.Client;

/// <summary>
/// A single InfoHub measure or tag name, as reported by
/// <c>GET /api/v2/measures</c>.
/// </summary>
/// <remarks>
/// <para>
/// The name is what the sample body's <c>measures</c> dictionary
/// keys on. InfoHub also carries an <c>Id</c> for each entry; it is
/// kept as part of the catalog entry, while the name is the natural
/// identifier.
/// </para>
/// <para>
/// <see cref="IntervalType"/> and <see cref="RetrievalType"/>
/// are typed enum values. <see cref="Kind"/> tells whether the
/// entity is a tag (instantaneous, no time-based aggregate, its
/// <see cref="IntervalType"/> is the enum's default value) or a
/// measure (time-based aggregate, daily / monthly / quarterly /
/// yearly intervals).
/// </para>
/// <para>
/// <see cref="Unit"/> is a string-as-displayed. Mapping it to
/// the destination's vocabulary (a typed unit entity, a foreign
/// key into a <c>Unit</c> table, etc.) is a destination-side
/// concern; the plugin lets Atlas round-trip the raw string.
/// </para>
/// </remarks>
public sealed record InfoHubMeasure(
    int Id,
    string Name,
    InfoHubIntervalType IntervalType,
    InfoHubRetrievalType RetrievalType,
    string? Unit = null,
    IReadOnlyList<int>? Calendars = null,
    IReadOnlyList<int>? EventSchemes = null,
    string? Description = null,
    IReadOnlyDictionary<string, string>? Fields = null)
{
    /// <summary>
    /// Semantic shape of the entity. Tags are instantaneous
    /// (no aggregation window, daily / monthly / quarterly / yearly
    /// interval types); measures are calculations bound to one of
    /// those windows.
    /// </summary>
    public InfoHubEntityKind Kind => IntervalType == default
        ? InfoHubEntityKind.Tag
        : InfoHubEntityKind.Measure;
}
