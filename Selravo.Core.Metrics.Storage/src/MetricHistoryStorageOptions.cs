namespace Selravo.Core.Metrics.Storage;

/// <summary>Options for retaining metric history with the application's own dataset.</summary>
public sealed class MetricHistoryStorageOptions
{
    /// <summary>
    /// The folder holding the metrics dataset, its configuration and its history files,
    /// <c>data</c> and its children.
    /// 
    /// Required: <see cref="DatasetMetricHistorySink"/> and
    /// <see cref="ServiceCollectionExtensions.AddSelravoMetricHistoryStorage"/> both reject an empty path.
    /// </summary>
    public required string Path { get; set; }

    /// <summary>
    /// How long to keep a sample, in days, as the dataset's own type and range: ushort, 0 to
    /// 65535. Zero keeps forever.
    /// </summary>
    public ushort RetentionDays { get; set; } = 7;

    /// <summary>
    /// How big the dataset may grow, in gigabytes, as the dataset's own type and range: ushort,
    /// 0 to 65535. Zero does not limit the size.
    /// </summary>
    public ushort RetentionSizeGb { get; set; }
}
