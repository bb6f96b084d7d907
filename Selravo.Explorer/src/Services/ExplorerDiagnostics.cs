/*
 * Runs as a hosted background loop that reports the Explorer instance's identity, configuration
 * counts and license usage, then waits for a day or until an announce is triggered. Each pass
 * first forwards any license-integrity mismatch events captured at startup. It then sends an
 * instance message, a telemetry message with source, trend and runtime details, and a
 * license-consumption message built from the same counts. Usage counts are seeded into the usage
 * tracker on the first completed pass and reconciled on later passes. Every message goes through
 * SendDiagnosticsMessage, which posts it in the background and only logs a failed send.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Selravo.Core.Configuration;
using Selravo.Core.Licensing;
using Selravo.Core.Metrics;
using Selravo.Portal.Client;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Messages;

namespace Selravo.Explorer.Services;

internal sealed class ExplorerDiagnostics : BackgroundService
{
    private const string Component = "Explorer";
    private readonly ILogger<ExplorerDiagnostics> _logger;
    private readonly SourceConfigService _sourceConfig;
    private readonly VisualConfigurationProvider _visuals;
    private readonly ExplorerInstance _instance;
    /// <summary>
    /// Optional; when null every service lookup below yields null, so no messages are sent, no
    /// usage is tracked and consumption is built without license cache or defaults.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;
    /// <summary>
    /// Starts as the instance's startup events and is replaced with an empty array once a pass has
    /// walked it, so later passes do not report them again.
    /// </summary>
    private IReadOnlyList<InstanceLifecycleEvent> _pendingLifecycleEvents;

    public ExplorerDiagnostics(
        ILoggerFactory loggerFactory,
        SourceConfigService sourceConfig,
        VisualConfigurationProvider visuals,
        ExplorerInstance instance,
        IServiceProvider? serviceProvider = null)
    {
        _logger = loggerFactory.CreateLogger<ExplorerDiagnostics>();
        _sourceConfig = sourceConfig;
        _visuals = visuals;
        _instance = instance;
        _serviceProvider = serviceProvider;
        _pendingLifecycleEvents = instance.PendingLifecycleEvents;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await DiagnosticsAsync(stoppingToken);
    }

    /// <summary>
    /// Public so the loop can also be driven directly with a caller's token; it returns once that
    /// token is cancelled.
    /// </summary>
    public async Task DiagnosticsAsync(CancellationToken cancellationToken)
    {
        // Selects Seed over Reconcile for usage counts; it is cleared only at the end of a pass
        // that completes, so a pass that throws earlier leaves the next pass seeding again.
        var firstRun = true;

        // Disposed when the method returns; its WaitAsync below is what lets an announce cut the
        // one-day wait short.
        using var announce = AnnounceTrigger.SubscribeFrom(_serviceProvider);

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Only events named "Mismatch" produce a message; any other event is dropped when
                // the list is cleared.
                if (_pendingLifecycleEvents.Count > 0)
                {
                    foreach (var evt in _pendingLifecycleEvents)
                    {
                        if (evt.EventName == "Mismatch")
                        {
                            // A missing "File" property yields an empty "Expected" value instead
                            // of an exception.
                            var fileHash = evt.Properties.TryGetValue("File", out var file) ? file : "";

                            SendDiagnosticsMessage(new MessagePayloadDto
                            {
                                Timestamp = DateTime.UtcNow,
                                Product = "Selravo",
                                Component = evt.Component,
                                Instance = evt.Serial,
                                Version = ExplorerVersion.AssemblyBuild,
                                Message = "License Integrity",
                                Properties = new Dictionary<string, object?>
                                {
                                    { "SN", evt.Serial },
                                    { "Type", evt.Component },
                                    { "Name", Environment.MachineName },
                                    { "Expected", fileHash }
                                }
                            });
                        }
                    }
                    // Reached only after the whole list is walked; if anything in the loop throws,
                    // the list is kept and walked again in full on the next pass.
                    _pendingLifecycleEvents = Array.Empty<InstanceLifecycleEvent>();
                }

                var instanceInfo = new MessagePayloadDto
                {
                    Timestamp = DateTime.UtcNow,
                    Product = "Selravo",
                    Component = Component,
                    Instance = _instance.Serial,
                    Version = ExplorerVersion.AssemblyBuild,
                    Message = "License Instance",
                    Properties = new Dictionary<string, object?>
                    {
                        { "SN", _instance.Serial ?? "" },
                        { "Type", Component },
                        { "Name", _instance.Name },
                        { "Created", _instance.Created.ToString("O") }
                    }
                };

                // Sent before the counts are read, so the instance message still goes out when
                // reading sources or visuals throws.
                SendDiagnosticsMessage(instanceInfo);

                var records = _sourceConfig.GetSourceRecords();
                var sourceCount = records.Count;
                var enabledSourceCount = records.Count(r => r.Enabled);
                var visualCount = _visuals.GetVisualCount();

                // Counts sources per type with case-sensitive ordinal keys; records of types "A",
                // "A", "B" give {"A": 2, "B": 1}, and no records give an empty dictionary.
                var sourceTypes = records
                    .GroupBy(r => r.Type, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

                _logger.LogInformation(
                    "{Component} sources: {SourceCount} ({EnabledCount} enabled), trends: {TrendCount}",
                    Component, sourceCount, enabledSourceCount, visualCount);

                // Platforms are checked in a fixed order, with "Unknown" when none matches.
                var os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" :
                    RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux" :
                    RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS" :
                    RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD) ? "FreeBSD" :
                    "Unknown";

                // The ASP.NET Core variable takes precedence over the generic .NET one; with only
                // DOTNET_ENVIRONMENT=Staging set, "Staging" is reported.
                var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                    ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                    ?? "Unknown";

                var diagnosticMessage = new MessagePayloadDto
                {
                    Timestamp = DateTime.UtcNow,
                    Product = "Selravo",
                    Component = Component,
                    Instance = _instance.Serial,
                    Version = ExplorerVersion.AssemblyBuild,
                    Message = "Telemetry",
                    Properties = new Dictionary<string, object?>
                    {
                        { "SN", _instance.Serial ?? "" },
                        { "SourceCount", sourceCount.ToString() },
                        { "EnabledSourceCount", enabledSourceCount.ToString() },
                        { "TrendCount", visualCount.ToString() },
                        { "SourceTypes", sourceTypes },
                        { "OS", os },
                        { "Architecture", RuntimeInformation.OSArchitecture.ToString() },
                        { "Framework", RuntimeInformation.FrameworkDescription },
                        { "Environment", environment }
                    }
                };

                SendDiagnosticsMessage(diagnosticMessage);

                // Each lookup yields null when the provider or the service is missing, and those
                // nulls are passed on to BuildConsumption as they are.
                var effective = _serviceProvider?.GetService<ILicenseCache>()?.Effective;
                var effectiveMetrics = effective?.Metrics;
                var defaults = _serviceProvider?.GetService<LicenseDefaults>();

                // The same three counts as the telemetry message, held as doubles and keyed by the
                // ExplorerUsageMetrics names for both the usage tracker and the consumption
                // figures.
                var productMetrics = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    [ExplorerUsageMetrics.SourceCount] = sourceCount,
                    [ExplorerUsageMetrics.EnabledSourceCount] = enabledSourceCount,
                    [ExplorerUsageMetrics.TrendCount] = visualCount,
                };

                var usage = _serviceProvider?.GetService<IUsageTracker>();

                if (usage is not null)
                {
                    foreach (var (name, count) in productMetrics)
                    {
                        // The first completed pass seeds each count and later passes reconcile it;
                        // without a registered tracker the counts are only reported, never
                        // recorded.
                        if (firstRun)
                        {
                            usage.Seed(name, count);
                        }
                        else
                        {
                            usage.Reconcile(name, count);
                        }
                    }
                }

                var licenseTelemetryMessage = new MessagePayloadDto
                {
                    Timestamp = DateTime.UtcNow,
                    Product = "Selravo",
                    Component = Component,
                    Instance = _instance.Serial,
                    Version = ExplorerVersion.AssemblyBuild,
                    Message = "License Telemetry",
                    Properties = new Dictionary<string, object?>
                    {
                        { "SN", _instance.Serial ?? "" },
                        { "Consumption", LicenseTelemetryMapper.BuildConsumption(effectiveMetrics, Component, productMetrics, defaults) }
                    }
                };

                SendDiagnosticsMessage(licenseTelemetryMessage);

                // Set only after all four message kinds of the pass have been handed to
                // SendDiagnosticsMessage.
                firstRun = false;
            }
            catch (OperationCanceledException)
            {
                // Cancellation raised inside a pass ends the loop at once, skipping the wait.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop still goes on to the wait, so the next
                // attempt follows after a day or an announce.
                _logger.LogError(ex, "{Component} diagnostics failed: {Exception}", Component, ex.Message);
            }

            // Wait a day or until an announce is triggered.
            try
            {
                // If cancellation surfaces here as OperationCanceledException the catch below ends
                // the loop; otherwise the while condition stops it on the next check.
                await announce.WaitAsync(
                    TimeSpan.FromDays(1),
                    cancellationToken,
                    null);

            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Looks up the portal client on every send and, when it is not registered, logs at debug level
    /// and drops the message.
    /// </summary>
    private void SendDiagnosticsMessage(MessagePayloadDto message)
    {
        var portalClient = _serviceProvider?.GetService<PortalClient>();

        if (portalClient is null)
        {
            _logger.LogDebug("{Component} skipping {Message} message - PortalClient not registered",
                Component, message.Message);
            return;
        }

        _logger.LogDebug("{Component} sending {Message} message to Pulse", Component, message.Message);

        // Fire-and-forget: the caller returns before the send finishes, so messages of one pass
        // have no guaranteed order, and a failing send ends only in a warning log.
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await portalClient.SendMessageAsync(message);
                _logger.LogDebug("{Component} {Message} message result: {Result}", Component, message.Message, result);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Component} failed to send {Message} message: {Error}",
                    Component, message.Message, ex.Message);
            }
        });
    }
}
