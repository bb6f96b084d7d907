using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Selravo.Core.Metrics;
using Selravo.Pulse.Application.Certificates;
using Selravo.Pulse.Services.Certificates;
using Selravo.Pulse.Application.Gage;

namespace Selravo.Pulse.Services.Metrics;

/// <summary>
/// Pulse proper's usage sampler: Pulse is the Mediator, so it reads its own
/// state in process and reconciles the gauges — queue depth, configured
/// clients and users, whether Gage has a usable model, identity providers,
/// and the certificate's days to expiry.
/// </summary>
internal sealed class PulseUsageSampler : BackgroundService
{
    private readonly IPulse _pulse;
    private readonly IUsageTracker _usage;
    private readonly IMetricSeriesRegistry _seriesRegistry;
    private readonly MetricHistoryOptions _options;
    private readonly IPulseCertificateService? _certificates;
    private readonly ILogger<PulseUsageSampler>? _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// This flag is touched only by SampleAsync, which the host loop runs one pass at a time.
    /// </summary>
    private bool _certificateSeriesDeclared;

    public PulseUsageSampler(
        IPulse pulse,
        IUsageTracker usage,
        IMetricSeriesRegistry seriesRegistry,
        MetricHistoryOptions options,
        IPulseCertificateService? certificates = null,
        TimeProvider? timeProvider = null,
        ILogger<PulseUsageSampler>? logger = null)
    {
        _pulse = pulse;
        _usage = usage;
        _seriesRegistry = seriesRegistry;
        _options = options;
        _certificates = certificates;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The first sample is taken as soon as the service starts. The interval is counted
            // after each pass, so a pass's duration adds to the gap.
            await SampleAsync();
            try
            {
                // Cancellation ends the loop here. SampleAsync itself takes no token, so a pass
                // that has started always runs to the end.
                await Task.Delay(_options.SampleInterval, _time, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    internal async Task SampleAsync()
    {
        Read(PulseUsageMetrics.MessagesDepth, () => _pulse.Messages.Count);
        Read(PulseUsageMetrics.ClientsConfigured, () => _pulse.Clients.Count);
        Read(PulseUsageMetrics.UsersConfigured, () => _pulse.Users.Count);
        await ReadAsync(PulseUsageMetrics.GageEnabled, async () =>
        {
            var providers = await _pulse.GageProviders.GetAllAsync();
            // The reading is 1 when any provider has a usable model, otherwise 0.
            return GageDefaultModelRules.AnyUsableModel(providers) ? 1d : 0d;
        });
        // No identity providers are counted yet; the reading stays zero.
        Read(PulseUsageMetrics.IdPs, () => 0d);
        SampleCertificate();
    }

    // A usage reading beside the ones above: how close this installation's
    // certificate is to expiry (Certificate:DaysToExpiry). Emitted only once
    // the installation has a current certificate.
    private void SampleCertificate()
    {
        // Without a certificate service there is no reading, and the series is never declared.
        if (_certificates is null)
        {
            return;
        }

        try
        {
            PulseCertificateInfo? current = _certificates.GetCurrentCertificate();
            // With no current certificate, nothing is reconciled for this metric this pass.
            if (current is null)
            {
                return;
            }

            // Declare the series once.
            if (!_certificateSeriesDeclared)
            {
                // The series is declared only once a certificate exists. The flag is set after
                // Register returns, so a Register that throws is retried on the next pass.
                _seriesRegistry.Register(new MetricSeries(PulseUsageMetrics.CertificateDaysToExpiry, default(MetricAggregation)));
                _certificateSeriesDeclared = true;
            }

            _usage.Reconcile(PulseUsageMetrics.CertificateDaysToExpiry, current.DaysUntilExpiration);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "The '{Metric}' reading was skipped this pass: {Error}",
                PulseUsageMetrics.CertificateDaysToExpiry, ex.Message);
        }
    }

    /// <summary>
    /// Reconciles one reading, so a failing read does not stop the others.
    /// </summary>
    private void Read(string metric, Func<double> reading)
    {
        // Each reading is guarded on its own, so one failing source only skips its own metric for
        // this pass.
        try
        {
            _usage.Reconcile(metric, reading());
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "The '{Metric}' reading was skipped this pass: {Error}",
                metric, ex.Message);
        }
    }

    private async Task ReadAsync(string metric, Func<Task<double>> reading)
    {
        try
        {
            _usage.Reconcile(metric, await reading());
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "The '{Metric}' reading was skipped this pass: {Error}",
                metric, ex.Message);
        }
    }
}
