using System;

namespace Selravo.Historian.App;

/// <summary>
/// One point in a system tag's sparkline.
/// </summary>
public sealed record DatasetSample(DateTime Timestamp, double? Value);
