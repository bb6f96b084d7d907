using Selravo.Core.Metrics;
using Selravo.Pulse.App;
using Selravo.Portal.Client;
using Selravo.Portal.Shared.Messages;
using Selravo.Portal.Shared.Metrics;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Core.Licensing;
using Selravo.Pulse.Domain.Auth;
using Selravo.Portal.Shared.Notifications;

namespace Selravo.Pulse.Services.Metrics;

/// <summary>
/// The daily diagnostic of Pulse's own counters to Portal — a
/// "License Telemetry" message carrying this instance's consumption — sent
/// through <see cref="PortalClient.SendMessageAsync"/>.
/// </summary>
/// <remarks>
/// Pulse is the Mediator, so its counters are read from
/// <see cref="IUsageTracker"/> in process — no self-call. The send goes
/// through the connection's <see cref="PortalClient"/>; its result is
/// logged, and errors are logged with context, not swallowed.
///
/// The daemon reports once after a short settle delay, then again on any
/// fleet announce or once a day, whichever comes first.
/// </remarks>
public sealed class PulseDiagnostics : BackgroundService
{
    private readonly PortalClient _client;
    private readonly IPulse _pulse;
    private readonly IUsageTracker _usage;
    private readonly ILogger<PulseDiagnostics> _logger;
    private readonly ILicenseCache? _licenseCache;
    private readonly LicenseDefaults? _licenseDefaults;
    private readonly AnnounceTrigger? _announce;

    /// <summary>
    /// Creates the diagnostics daemon.
    /// </summary>
    /// <param name="client">
    /// The Portal connection's client — the path the diagnostic rides.
    /// </param>
    /// <param name="pulse">Pulse, the counters' source.</param>
    /// <param name="usage">Pulse's own counters.</param>
    /// <param name="logger">Logger.</param>
    /// <param name="licenseCache">
    /// The effective-license cache that feeds the License Telemetry
    /// export within the diagnostic; <c>null</c> (tests) exports no
    /// license metrics.
    /// </param>
    /// <param name="licenseDefaults">
    /// The license-capacity defaults the License Telemetry export reads
    /// for a metric nothing reported; <c>null</c> (tests) exports none
    /// of them.
    /// </param>
    /// <param name="timeProvider">
    /// Clock for the settle delay and the daily cadence; defaults to
    /// <see cref="TimeProvider.System"/>. Tests substitute a fake.
    /// </param>
    /// <param name="announce">
    /// The fleet's announce trigger; the daemon reports again on any
    /// announce as well as on the daily cadence.
    /// </param>
    public PulseDiagnostics(
        PortalClient client,
        IPulse pulse,
        IUsageTracker usage,
        ILogger<PulseDiagnostics> logger,
        ILicenseCache? licenseCache = null,
        LicenseDefaults? licenseDefaults = null,
        TimeProvider? timeProvider = null,
        AnnounceTrigger? announce = null)
    {
        _client = client;
        _pulse = pulse;
        _usage = usage;
        _logger = logger;
        _licenseCache = licenseCache;
        _licenseDefaults = licenseDefaults;
        _announce = announce;
        _time = timeProvider ?? TimeProvider.System;
    }

    private static readonly TimeSpan Cadence = TimeSpan.FromDays(1);

    // Let hosted subsystems start before the first report, so configured
    // state reads real rather than zero at boot.
    private static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(5);

    private readonly TimeProvider _time;

    /// <inheritdoc cref="BackgroundService.ExecuteAsync"/>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wake on any fleet announce, or on the daily post — whichever comes
        // first.
        var wake = _announce?.Subscribe() ?? AnnounceSubscription.Detached();

        // The subscription is disposed on every exit path, including cancellation.
        using (wake)
        {
            try
            {
                // Cancellation during the settle delay ends the daemon before any report is sent.
                await Task.Delay(SettleDelay, _time, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The first report goes out right after the settle delay. Each pass then
                    // reports first and waits second.
                    await ReportAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "{Component} diagnostics failed: {Error}", Component, ex.Message);
                }

                try
                {
                    // The day is counted from the end of the report, so each report's duration
                    // pushes the next one later.
                    await wake.WaitAsync(Cadence, stoppingToken, _time);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    private const string Component = "Pulse";

    /// <summary>
    /// This is internal so that a single report can be driven without the host loop.
    /// </summary>
    internal async Task ReportAsync(CancellationToken ct)
    {
        // Pulse proper's vitals: its client and user configuration and
        // whether Gage and an identity provider are configured at all.
        // Read from Pulse's own counters — in process, no self-call.
        var measured = Measured();

        var message = new MessagePayloadDto
        {
            Timestamp = _time.GetUtcNow().UtcDateTime,
            Product = "Selravo",
            Component = Component,
            Instance = _pulse.Serial,
            Version = PulseVersion.AssemblyBuild,
            Message = "License Telemetry",
            Properties = new Dictionary<string, object>
            {
                // SN is the instance serial, the same subject the identity
                // token names.
                ["SN"] = _pulse.Serial,
                ["Consumption"] = LicenseTelemetryMapper.BuildConsumption(
                    _licenseCache?.Effective?.Metrics, Component, measured, _licenseDefaults)
            }
        };
        // A result other than Sent is logged at debug level only, as deferred.
        var result = await _client.SendMessageAsync(message, ct);

        // Anything but a completed send is logged as deferred.
        if (result == MessageSendResult.Sent)
        {
            _logger.LogDebug("{Component} sent {Message} to Portal", Component, message.Message);
        }
        else
        {
            _logger.LogDebug("{Component} deferred {Message}: {Result}", Component, message.Message, result);
        }
    }

    // What this instance measured, by metric, for the consumption export.
    private Dictionary<string, double> Measured()
    {
        // Keys are ordinal, matching the exact metric names used below.
        var measured = new Dictionary<string, double>(StringComparer.Ordinal);

        void Read(string metric)
        {
            // A metric with no current reading is left out rather than sent as zero.
            if (_usage.Current(metric) is { } value)
            {
                measured[metric] = value;
            }
        }

        // Only these five metrics go into the diagnostic. Pulse's other counters are not part of
        // it.
        Read(PulseUsageMetrics.ClientsConfigured);
        Read(PulseUsageMetrics.UsersConfigured);
        Read(PulseUsageMetrics.GageEnabled);
        Read(PulseUsageMetrics.GageUsage);
        Read(PulseUsageMetrics.IdPs);

        return measured;
    }
}
