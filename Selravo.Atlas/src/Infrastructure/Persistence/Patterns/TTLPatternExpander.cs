using System;
using System.Collections.Generic;
using System.Linq;
using Selravo.Atlas.QueryEngine;

namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

/// <summary>
/// A single expanded instance definition from pattern processing.
/// </summary>
public record ExpandedInstance
{
    /// <summary>Instance ID.</summary>
    public required string Id { get; init; }

    /// <summary>Instance type URI.</summary>
    public required string InstanceType { get; init; }

    /// <summary>Optional human-readable label.</summary>
    public string? Label { get; init; }

    /// <summary>Explicit field values.</summary>
    public Dictionary<string, string> FieldValues { get; init; } = [];

    /// <summary>Property intervals keyed by property URI.</summary>
    public Dictionary<string, List<ExpandedStrategyInterval>> Properties { get; init; } = [];

    /// <summary>Source endpoint value if pattern defines one.</summary>
    public string? SourceEndpoint { get; init; }

    /// <summary>Target endpoint value if pattern defines one.</summary>
    public string? TargetEndpoint { get; init; }
}

