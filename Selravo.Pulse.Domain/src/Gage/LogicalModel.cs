namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// A model id Gage advertises to clients and serves itself, mapped to the real id sent upstream.
/// Wire style is not set here — it is the parent <see cref="GageProvider.Wire"/>.
/// </summary>
public sealed class LogicalModel
{
    /// <summary>
    /// Forms the second half of the index handle. Two models with the same Id under one provider
    /// collide there, and the later one wins.
    /// </summary>
    public required string Id { get; init; }
    public required string RealModelId { get; init; }
    /// <summary>Human-readable name for listings; empty falls back to <see cref="Id"/>.</summary>
    public string DisplayName { get; init; } = "";
    /// <summary>Marks this logical id as the fallback default advertised to clients without one pinned.</summary>
    public bool IsDefault { get; init; }
    /// <summary>
    /// When false and another logical model shares <see cref="RealModelId"/>, a request naming this
    /// logical id is never rerouted to a sibling — only to the model's designated default.
    /// </summary>
    public bool FallbackEnabled { get; init; } = true;
    /// <summary>
    /// When false the model is hidden from every caller's listing and rejected at resolution —
    /// an access-platform gate, independent of the provider's enabled and allowed flags.
    /// </summary>
    public bool Enabled { get; init; } = true;
}
