using System.Collections.Generic;

namespace Selravo.Historian.App;

/// <summary>
/// One system tag shown for a dataset.
/// <see cref="Value"/> is the latest numeric sample (null when there is
/// none); <see cref="Samples"/> holds the samples for sparkline rendering.
/// <see cref="Unit"/> is the unit of the value.
/// </summary>
public sealed record DatasetSystemTag(
    string Name,
    string DisplayName,
    string Unit,
    double? Value,
    SystemTagQuality Quality,
    IReadOnlyList<DatasetSample> Samples);
