using System.Collections.Generic;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// One scope instance with its resolved policy and current counters.
/// </summary>
public sealed record GageThrottleSubject(
    UsageScope Scope,
    string ScopeId,
    ResolvedPolicy Policy,
    IReadOnlyDictionary<string, WindowCounter> Counters);
