/*
 * Immutable records for JSON through System.Text.Json: object instances with optional metadata,
 * related-object results naming their relationship, current values with optional per-component
 * value, quality and timestamp entries, and a batch request by element ID. JsonIgnore with
 * Condition Never forces ParentId and Value to be written even when null, overriding any
 * serializer-wide null-ignoring setting.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Selravo.Atlas.Presentation.API.I3x
{
    /// <summary>Object instance with optional metadata.</summary>
    public sealed record I3xObjectInstance(
        string ElementId,
        string DisplayName,
        string TypeElementId,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        string ParentId,
        bool IsComposition,
        bool IsExtended,
        I3xObjectMetadata? Metadata = null);

    /// <summary>
    /// Relationships holds untyped values and stays null unless the constructor call supplies a
    /// dictionary.
    /// </summary>
    public sealed record I3xObjectMetadata(
        string TypeNamespaceUri,
        string SourceTypeId,
        string Description,
        Dictionary<string, object>? Relationships = null);

    /// <summary>Result of relationship exploration.</summary>
    public sealed record I3xRelatedObjectResult(
        string SourceRelationship,
        I3xObjectInstance Object);

    /// <summary>Current value with optional composition breakdown.</summary>
    public sealed record I3xCurrentValueResult(
        bool IsComposition,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        object? Value,
        string Quality,
        string Timestamp,
        Dictionary<string, I3xVqt>? Components = null);

    /// <summary>VQT for component sub-values.</summary>
    public sealed record I3xVqt(
        [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        object? Value,
        string Quality,
        string Timestamp);

    /// <summary>
    /// IncludeMetadata falls back to false when the caller leaves it out.
    /// </summary>
    public sealed record I3xGetObjectsRequest(
        IReadOnlyList<string> ElementIds,
        bool IncludeMetadata = false);
}
