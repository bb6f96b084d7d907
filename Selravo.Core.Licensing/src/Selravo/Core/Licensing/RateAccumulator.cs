namespace Selravo.Core.Licensing;

/// <summary>
/// One rate metric's usage in its current window: when the window started and how much has been
/// recorded in it. Persisted as <see cref="RateAccumulatorEnt"/>.
/// </summary>
public sealed record RateAccumulator(DateTime WindowStart, double Value);
