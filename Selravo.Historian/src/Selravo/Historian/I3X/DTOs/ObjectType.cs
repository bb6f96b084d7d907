/*
 * Immutable record describing a type by its identifiers, namespace, source type and optional
 * version, with schema and related data kept as untyped objects.
 */
using System.Text.Json.Serialization;

namespace Selravo.Historian.I3X.DTOs;

public record ObjectType
{
    public string ElementId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string NamespaceUri { get; init; } = "";
    public string SourceTypeId { get; init; } = "";
    public string? Version { get; init; }
    /// <summary>
    /// Typed as object so that any shape of schema can be held; null when none is given.
    /// </summary>
    public object? Schema { get; init; }
    public object? Related { get; init; }
}
