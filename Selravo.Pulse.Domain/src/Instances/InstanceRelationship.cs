using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Domain.Instances;

/// <summary>
/// A directed link from a source instance to a target instance, with a relationship type.
/// </summary>
public sealed class InstanceRelationship : AggregateRoot<string>
{
    /// <summary>The instance the link runs from.</summary>
    public required string SourceInstanceId { get; init; }

    /// <summary>The instance the link runs to.</summary>
    public required string TargetInstanceId { get; init; }

    /// <summary>
    /// The link is directed, so swapping the source and target records a different relationship.
    /// </summary>
    public int RelationshipType { get; init; }

    /// <summary>When the link was first recorded (UTC).</summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>When the link was last updated (UTC).</summary>
    public DateTime UpdatedAt { get; init; }
}
