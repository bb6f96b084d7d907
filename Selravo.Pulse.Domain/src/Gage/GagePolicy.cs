using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// Budget knobs shared by the built-in defaults and each per-user record. A more specific level's
/// metrics replace the same metric keys of the defaults; an empty model grant inherits the defaults.
/// </summary>
public abstract class GagePolicy : AggregateRoot<string>
{
    /// <summary>The singleton ID shared by the built-in default and its stored override.</summary>
    public const string DefaultId = "[default]";

    /// <summary>
    /// Consolidated per-metric budgets, keyed by metric key. Each metric carries its own limit,
    /// window and enforcement policy.
    /// </summary>
    public Dictionary<string, Metric> Metrics { get; init; } = new();
    /// <summary>
    /// Logical model ids a user may invoke (not vendor names). Empty inherits the defaults' grant.
    /// </summary>
    public IReadOnlyList<string> AllowedModels { get; init; } = [];

    /// <summary>
    /// Both timestamps are init-only, so changing a policy means building a new instance rather
    /// than mutating this one.
    /// </summary>
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
}
