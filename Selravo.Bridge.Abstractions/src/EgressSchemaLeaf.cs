using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// One scalar / enum / endpoint-id leaf flattened from a described type's schema tree.
/// </summary>
public sealed record EgressSchemaLeaf(
    string Path,
    string Column,
    string PropertyUri,
    string TypeUri,
    SchemaNodeKind Kind,
    bool IsTimeAxis,
    string? EnumTypeUri);
