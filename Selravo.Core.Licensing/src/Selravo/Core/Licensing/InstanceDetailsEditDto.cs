using MessagePack;

namespace Selravo.Core.Licensing;

/// <summary>
/// The operator-editable slice of <see cref="InstanceDetailsDto"/> - what the exhausted-state PUT accepts.
/// Leaf type, no Serial - Serial comes from the path token, never the body.
/// </summary>
[MessagePackObject]
public sealed record InstanceDetailsEditDto
{
    /// <summary>
    /// Operator-chosen human-readable name, or <c>null</c> to not modify it.
    /// </summary>
    [Key(0)]
    public string? Name { get; init; }

    /// <summary>
    /// Operator-entered summary, or <c>null</c> to not modify it.
    /// </summary>
    [Key(1)]
    public string? Description { get; init; }
}
