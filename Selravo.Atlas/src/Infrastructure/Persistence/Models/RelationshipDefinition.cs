
namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Represents a relationship definition that is typically loaded from a database.
/// </summary>
/// <remarks>
/// The record carries BOTH the SourceType/TargetType <see cref="EndpointConstraint"/> properties AND
/// the legacy SourceNodeType/TargetNodeType/SourceUnion/TargetUnion string-shape fields.
///
/// When no explicit SourceType/TargetType is supplied, the properties are projected from the legacy
/// fields: <see cref="UnionEndpointConstraint"/> when the union has two or more alternatives,
/// <see cref="EntityClassEndpoint"/> when it has one, otherwise an
/// <see cref="EntityClassEndpoint"/> for the node type.
/// </remarks>
/// <param name="Uri">The URI of the relationship definition.</param>
/// <param name="Label">The human-readable label for the relationship.</param>
/// <param name="BaseType">The base type of the relationship (e.g., hasPart).</param>
/// <param name="Parent">The parent relationship of this definition.</param>
/// <param name="SourceNodeType">The source endpoint class URI.</param>
/// <param name="TargetNodeType">The target endpoint class URI.</param>
/// <param name="Properties">The properties associated with this relationship as URIs.</param>
/// <param name="SourceLibrary">The library URI that owns this relationship.</param>
/// <param name="Comment">Documentation comment carried forward from the source library.</param>
/// <param name="InverseName">Authored inverse relationship label when supplied by the source library.</param>
/// <param name="SourceUnion">Optional source union member class URIs.</param>
/// <param name="TargetUnion">Optional target union member class URIs.</param>
/// <param name="IsAbstract">Indicates whether this is an abstract relationship that cannot be directly instantiated.</param>
/// <param name="PropertyPins">Optional property pins of this relationship.</param>
public record RelationshipDefinition(
    string Uri, string Label, string BaseType, string Parent, string SourceNodeType, string TargetNodeType,
    IReadOnlyList<string> Properties, string? SourceLibrary = null, string? Comment = null,
    string? InverseName = null, IReadOnlyList<string>? SourceUnion = null, IReadOnlyList<string>? TargetUnion = null,
    bool IsAbstract = false,
    IReadOnlyList<PropertyPin>? PropertyPins = null)
{
    /// <summary>
    /// Backing store for SourceType when explicitly supplied by caller/library.
    /// Null triggers the legacy SourceNodeType/SourceUnion auto-projection in
    /// the SourceType getter.
    /// </summary>
    private readonly EndpointConstraint? _sourceType = null;

    /// <summary>
    /// Backing store for TargetType when explicitly supplied by caller/library.
    /// Null triggers the legacy TargetNodeType/TargetUnion auto-projection in
    /// the TargetType getter.
    /// </summary>
    private readonly EndpointConstraint? _targetType = null;

    /// <summary>
    /// Shorthand for simple definitions. Parent is set to null despite its non-nullable type, and
    /// Properties is empty, so consumers of Parent must handle null.
    /// </summary>
    public RelationshipDefinition(string Uri, string Label, string BaseType, string SourceNodeType, string TargetNodeType)
    : this(Uri, Label, BaseType, Parent: null!, SourceNodeType, TargetNodeType, Array.Empty<string>()) { }

    /// <summary>
    /// Source endpoint constraint.
    /// </summary>
    /// <remarks>
    /// Auto-projection from the legacy SourceNodeType/SourceUnion fields when no
    /// explicit SourceType was supplied:
    ///
    ///   SourceUnion has 2+ entries → <see cref="UnionEndpointConstraint"/> with all URIs.
    ///   SourceUnion has 1 entry    → <see cref="EntityClassEndpoint"/> for that URI.
    ///   SourceUnion empty/null      → <see cref="EntityClassEndpoint"/> for SourceNodeType.
    ///   All three null              → null (no source constraint).
    /// </remarks>
    public EndpointConstraint? SourceType
    {
        // Precedence is fixed: an explicit value wins, then the union, then the node type. A null
        // or empty union, or a one-entry union whose entry is empty, falls through to
        // SourceNodeType. If that is also null or empty, the result is null.
        get => _sourceType
            ?? UnionEndpointConstraint.FromEntityClassUris(SourceUnion)
            ?? EntityClassEndpoint.FromEntityClassUri(SourceNodeType);

        // Assigning null here does not clear the constraint. The getter goes back to projecting
        // from the legacy fields.
        init => _sourceType = value;
    }

    /// <summary>
    /// Target endpoint constraint.
    /// </summary>
    /// <remarks>
    /// Auto-projection from the legacy TargetNodeType/TargetUnion fields when no
    /// explicit TargetType was supplied.
    /// </remarks>
    public EndpointConstraint? TargetType
    {
        // Same precedence as SourceType, using TargetUnion and then TargetNodeType. The projection
        // runs on every read, so each access builds a new constraint instance. Value equality
        // still holds because union equality compares URIs.
        get => _targetType
            ?? UnionEndpointConstraint.FromEntityClassUris(TargetUnion)
            ?? EntityClassEndpoint.FromEntityClassUri(TargetNodeType);

        // As with SourceType, an explicit null falls back to the legacy projection rather than
        // meaning "no constraint".
        init => _targetType = value;
    }

    /// <summary>
    /// Concept-model endpoint classes for source-bound relationship instances.
    /// </summary>
    public IReadOnlyList<string> SourceEndpointMembers =>
        SourceUnion is { Count: > 0 } ? SourceUnion : SourceNodeType is null ? [] : [SourceNodeType];

    /// <summary>
    /// Concept-model endpoint classes for target-bound relationship instances.
    /// </summary>
    public IReadOnlyList<string> TargetEndpointMembers =>
        TargetUnion is { Count: > 0 } ? TargetUnion : TargetNodeType is null ? [] : [TargetNodeType];

    /// <summary>
    /// Authored containment flag. Containment relationships are hierarchy-only.
    /// </summary>
    public bool IsContainment { get; init; }
}
