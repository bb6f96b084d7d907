/*
 * Defines MessagePack records that describe a type: its URI, label, kind, optional parent, allowed
 * source and target types, a schema tree, generation and T values, a deletion flag and an optional
 * enum definition. Integer Key attributes fix each property's position in the serialized form, so
 * renumbering or reusing a key breaks reading of existing payloads.
 */
using MessagePack;

namespace Selravo.Atlas.Shared.Ingestion
{
    /// <summary>
    /// EnumType, key 9, defaults to null, so constructor callers may omit it.
    /// </summary>
    [MessagePackObject]
    public sealed record TypeDescriptionDto
    (
        [property: Key(0)] string TypeUri,
        [property: Key(1)] string Label,
        [property: Key(2)] TypeKind Kind,
        [property: Key(3)] string? ParentUri,
        [property: Key(4)] EndpointsDto Endpoints,
        [property: Key(5)] SchemaNodeDto[] Schema,
        [property: Key(6)] long Generation,
        [property: Key(7)] long T,
        [property: Key(8)] bool Deleted,
        [property: Key(9)] EnumTypeDto? EnumType = null
    );

    [MessagePackObject]
    public sealed record EndpointsDto
    (
        [property: Key(0)] string[] SourceTypes,
        [property: Key(1)] string[] TargetTypes
    );

    /// <summary>
    /// Nodes nest through Fields, so one Schema array can hold a tree of any depth.
    /// </summary>
    [MessagePackObject]
    public sealed record SchemaNodeDto
    (
        [property: Key(0)] string Name,
        [property: Key(1)] string Uri,
        [property: Key(2)] string? Column,
        [property: Key(3)] string? TypeUri,
        [property: Key(4)] SchemaNodeKind Kind,
        [property: Key(5)] bool IsTimeAxis,
        [property: Key(6)] SchemaNodeDto[] Fields,
        [property: Key(7)] string? EnumTypeUri = null
    );

    /// <summary>
    /// Each member's Key is a string, whatever KeyType says.
    /// </summary>
    [MessagePackObject]
    public sealed record EnumTypeDto(
        [property: Key(0)] string KeyType,
        [property: Key(1)] EnumMemberDto[] Members
    );

    [MessagePackObject]
    public sealed record EnumMemberDto(
        [property: Key(0)] string Key,
        [property: Key(1)] string Name,
        [property: Key(2)] string Label
    );
}
