using MediatR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Core.Metrics;
using Selravo.Storage;
using Selravo.Storage.Domain;

namespace Selravo.Core.Metrics.Storage;

/// <summary>
/// The sink storage registers: writes samples as tags in Selravo.Storage's own dataset,
/// whose retention settings purge old samples, so this holds no files, no timer and no parser.
/// </summary>
public sealed class DatasetMetricHistorySink : IMetricHistorySink, IHostedService, IDisposable
{
    private readonly MetricHistoryStorageOptions _options;
    private readonly ILogger _log;
    private readonly ILoggerFactory _loggerFactory;

    private const string BlockFolder = "data";

    // 192 is "good", 28 is "unknown": a null value is an unsampled metric, not a zero reading.
    private const byte QualityGood = 192;
    private const byte QualityUnknown = 28;

    private IDataset? _dataset;
    private bool _writeFailureLogged;

    public DatasetMetricHistorySink(MetricHistoryStorageOptions options,
        ILoggerFactory loggerFactory, ILogger<DatasetMetricHistorySink>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Path);
        _options = options;
        _loggerFactory = loggerFactory;
        _log = logger ?? NullLogger<DatasetMetricHistorySink>.Instance;
    }

    /// <summary>
    /// Available once <see cref="StartAsync"/> has opened the dataset and <c>null</c>
    /// until then, a fault or after <see cref="Dispose"/>.
    /// </summary>
    public IDataset? Dataset => _dataset;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The block folder is created before the dataset opens so its history files have a
            // place to go.
            Directory.CreateDirectory(Path.Combine(_options.Path, BlockFolder));
            _dataset = await Selravo.Storage.Dataset.CreateAsync(_options.Path, _loggerFactory, (IMediator?)null);
            // A null dataset leaves the sink off rather than failing host startup; Write then
            // drops samples.
            if (_dataset is null)
            {
                _log.LogError("Metric history is off: the metrics dataset at {Path} could not be opened.", _options.Path);
                return;
            }
            await ApplyRetentionAsync(_dataset);
            _log.LogInformation("Metric history is being kept in {Path}, retention {Days} days / {SizeGb} GB (0 disables).",
                _options.Path, _options.RetentionDays, _options.RetentionSizeGb);
        }
        catch (Exception ex)
        {
            // Cleared so a dataset opened before retention failed is never written to.
            _dataset = null;
            _log.LogError(ex, "Metric history is off: the metrics dataset at {Path} could not be opened: {Error}",
                _options.Path, ex.Message);
        }
    }

    /// <summary>
    /// Nothing to stop: the dataset stays open until Dispose, so late writes still land.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public void Write(IReadOnlyList<MetricSample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        var dataset = _dataset;
        // A sink that failed to start or was disposed drops every batch silently, so sampling
        // keeps running without history.
        if (dataset is null || samples.Count == 0) return;

        try
        {
            foreach (var sample in samples)
            {
                // Each sample is written as its own single-value batch under the tag for its
                // series.
                dataset.AddTVQs(TagFor(sample.Series), [ToTvq(sample)]);
            }
        }
        catch (Exception ex) when (!_writeFailureLogged)
        {
            _writeFailureLogged = true;
            _log.LogWarning(ex, "Metric history writes are failing and will not be reported again: {Error}", ex.Message);
        }
        catch
        {
            // Keep sampling for the console and the endpoint.
        }
    }

    public static string TagFor(MetricSeries series)
    {
        ArgumentNullException.ThrowIfNull(series);
        // For example, a series keyed "cpu" is stored under the tag "Usage:cpu".
        return "Usage:" + series.Key;
    }

    private static TVQ ToTvq(MetricSample sample) => sample.Value is { } value
        ? new TVQ(sample.TimestampUtc, value, QualityGood)
        : new TVQ(sample.TimestampUtc, null, QualityUnknown);

    /// <summary>
    /// Only settings that differ are written, so an unchanged configuration leaves the dataset's
    /// stored settings untouched on every start.
    /// </summary>
    private async Task ApplyRetentionAsync(IDataset dataset)
    {
        if (dataset.PurgeAge != _options.RetentionDays)
        {
            await dataset.SetPurgeAgeAsync(_options.RetentionDays);
        }

        if (dataset.PurgeSize != _options.RetentionSizeGb)
        {
            await dataset.SetPurgeSizeAsync(_options.RetentionSizeGb);
        }
    }

    private bool _disposed;

    /// <summary>
    /// Releases the dataset.
    /// 
    /// Takes the sink down with it: samples arriving afterwards are dropped rather than
    /// written to a closed dataset.
    /// </summary>
    public void Dispose()
    {
        // Repeat calls do nothing, so the host and the container can both dispose the singleton.
        if (_disposed) return;
        _disposed = true;
        try { _dataset?.Dispose(); }
        catch (Exception ex) { _log.LogWarning(ex, "The metrics dataset did not close cleanly: {Error}", ex.Message); }
        finally { _dataset = null; }
    }
}
