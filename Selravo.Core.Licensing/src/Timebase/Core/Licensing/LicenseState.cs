using System;
using System.Collections.Generic;

namespace Selravo.Core.Licensing;

/// <summary>
/// The per-instance license state: the last time seen
/// (<see cref="LastSeenUtc"/>) and the per-metric rate accumulators.
/// </summary>
public sealed class LicenseState
{
    public DateTime LastSeenUtc { get; set; }

    /// <summary>
    /// Starts empty so a new state has no null map, though the setter can still assign null.
    /// </summary>
    public Dictionary<string, RateAccumulator> Accumulators { get; set; } = new();
}
