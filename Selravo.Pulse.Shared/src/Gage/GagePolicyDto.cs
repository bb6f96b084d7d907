using System;
using System.Collections.Generic;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Shared.Gage;

/// <summary>Response shape for gage policies.</summary>
public sealed record GagePolicyDto(
    string Id,
    IReadOnlyDictionary<string, MetricLimitDto> Metrics,
    IReadOnlyList<string> AllowedModels,
    DateTime CreatedAt,
    DateTime UpdatedAt);

/// <summary>One metric's limit config.</summary>
public sealed record MetricLimitDto(
    double Limit,
    TimeSpan? Window,
    EnforcementPolicy Policy);

/// <summary>Request body for a gage policy.</summary>
public sealed record GagePolicyRequest(
    IReadOnlyDictionary<string, MetricLimitDto> Metrics,
    IReadOnlyList<string> AllowedModels);
