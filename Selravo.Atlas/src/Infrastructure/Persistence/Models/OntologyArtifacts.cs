namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Relationship descriptor between a type and one of its properties.
/// </summary>
public sealed record PropertyDependent(
    string Uri,
    string Kind,
    string ReferenceType);

/// <summary>
/// Relationship descriptor between a type and one of its compound types.
/// </summary>
public sealed record CompoundTypeDependent(
    string Uri,
    string Kind,
    string ReferenceType);

/// <summary>
/// Relationship descriptor between a type and one of its enumeration types.
/// </summary>
public sealed record EnumTypeDependent(
    string Uri,
    string Kind,
    string ReferenceType);

/// <summary>
/// Field mapping from the data table back to the type property.
/// </summary>
/// <param name="PropertyUri">URI of the mapped property.</param>
/// <param name="IsTimeAxis">True when the property is a time-axis property.</param>
public sealed record DataTypeField(
    string PropertyUri,
    bool IsTimeAxis = false);

/// <summary>
/// Resolved enumeration type with its member list.
/// </summary>
public sealed record EnumerationType(
    string Uri,
    string Label,
    string Comment,
    string KeyType,
    IReadOnlyList<EnumMember> Members,
    string? SourceLibrary = null);

/// <summary>
/// An enumeration member.
/// </summary>
public sealed record EnumMember(
    string Key,
    string Name,
    string? Label = null);

/// <summary>
/// A type-level enumeration definition.
/// </summary>
public sealed record EnumTypeDefinition(
    string Uri,
    string Label,
    string Comment,
    string KeyType,
    IReadOnlyList<EnumMember> Members);
