using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Domain.Instances;

/// <summary>
/// A registered instance known to this Pulse, with its organization, label, type and status.
/// </summary>
public sealed class Instance : AggregateRoot<string>
{
    /// <summary>
    /// This is kept apart from the aggregate Id, so the two values may differ.
    /// </summary>
    public required string InstanceId { get; init; }

    public string? OrganizationId { get; init; }

    public string? Label { get; init; }

    /// <summary>
    /// Holds a component code from InstanceTypes, with 0 meaning unknown.
    /// </summary>
    public int InstanceType { get; init; }

    public int Status { get; init; }

    public DateTime CreatedAt { get; init; }

    public DateTime UpdatedAt { get; init; }
}
