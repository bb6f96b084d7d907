namespace Selravo.Core.Metrics;

/// <summary> One name-value pair in a <see cref="MetricSeries"/> Key. </summary>
/// <param name="Name"> The dimension's name. </param>
/// <param name="Value"> The dimension's value. </param>
public readonly record struct MetricDimension(string Name, string Value);
