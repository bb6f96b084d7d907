/*
 * Runs a hosted loop that reports licensing and environment telemetry once per cycle. Each cycle
 * forwards pending license-mismatch events from ConnectorInstance and then clears them. It then
 * sends an instance message, gathers connector and atlas counts from ConfigService, logs host
 * environment details, and sends telemetry plus license consumption. Usage for the connector count
 * is seeded on the first complete cycle and reconciled afterwards through an optional usage
 * tracker. Every message goes through SendDiagnosticsMessage, which sends it in the background
 * through a PortalClient taken from the optional service provider.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Core.Licensing;
using Selravo.Portal.Client;
using Selravo.Portal.Shared.Messages;

namespace Selravo.Connect;

internal sealed class ConnectorDiagnostics : BackgroundService
{
    /// <summary>
    /// Used as Component in every payload and log line, and as the Type property in the mismatch
    /// and instance messages.
    /// </summary>
    private const string Product = "Connect";

    private readonly ILogger<ConnectorDiagnostics> _logger;
    private readonly ConfigService _configService;
    private readonly ConnectorInstance _instance;
    private readonly IServiceProvider? _serviceProvider;

    /// <summary>
    /// The service provider is optional; without it no message is sent, no usage is tracked and
    /// license metrics are null, but counts and environment are still logged.
    /// </summary>
    public ConnectorDiagnostics(ILoggerFactory loggerFactory, ConfigService configService, ConnectorInstance instance, IServiceProvider? serviceProvider = null)
    {
        _logger = loggerFactory.CreateLogger<ConnectorDiagnostics>();
        _configService = configService;
        _instance = instance;
        _serviceProvider = serviceProvider;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await DiagnosticsAsync(stoppingToken);
    }

    /// <summary>
    /// Returns when the token is cancelled or when an OperationCanceledException is thrown during a
    /// cycle or the wait; other exceptions are logged and the loop goes on.
    /// </summary>
    public async Task DiagnosticsAsync(CancellationToken cancellationToken)
    {
        // Disposed when the method returns, so the subscription lives exactly as long as the loop.
        using var subscription = AnnounceTrigger.SubscribeFrom(_serviceProvider);
        // Stays true until a cycle reaches the end of the usage block; a cycle that throws earlier
        // leaves it true, so the next cycle seeds usage again instead of reconciling.
        var isInitialCycle = true;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Report pending license integrity mismatches.
                var lifecycleEvents = _instance.PendingLifecycleEvents;
                if (lifecycleEvents.Count > 0)
                {
                    foreach (var evt in lifecycleEvents)
                    {
                        // Only events named Mismatch, compared case-sensitively, are reported;
                        // other events are skipped here but are still dropped by the clear below.
                        if (!string.Equals(evt.EventName, "Mismatch", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        // A missing File property leaves licenseFile null, which is sent as an
                        // empty Expected value.
                        evt.Properties.TryGetValue("File", out var licenseFile);
                        // Instance and SN come from the event's own serial, not from this
                        // connector's serial.
                        SendDiagnosticsMessage(new MessagePayloadDto
                        {
                            Timestamp = DateTime.UtcNow,
                            Product = "Selravo",
                            Component = Product,
                            Instance = evt.Serial,
                            Version = ConnectorVersion.AssemblyBuild,
                            Message = "License Integrity",
                            Properties = new Dictionary<string, object>
                            {
                                ["SN"] = evt.Serial,
                                ["Type"] = Product,
                                ["Name"] = Environment.MachineName,
                                ["Expected"] = licenseFile ?? ""
                            }
                        });
                    }
                    // Clearing after the loop means each pending event is reported once; the list
                    // is only replaced when it was non-empty.
                    _instance.PendingLifecycleEvents = Array.Empty<InstanceLifecycleEvent>();
                }

                // Sent every cycle; a null serial goes out as a null Instance but as an empty SN
                // property.
                SendDiagnosticsMessage(new MessagePayloadDto
                {
                    Timestamp = DateTime.UtcNow,
                    Product = "Selravo",
                    Component = Product,
                    Instance = _instance.Serial,
                    Version = ConnectorVersion.AssemblyBuild,
                    Message = "License Instance",
                    Properties = new Dictionary<string, object>
                    {
                        ["SN"] = _instance.Serial ?? "",
                        ["Type"] = Product,
                        ["Name"] = _instance.Name,
                        ["Created"] = _instance.Created.ToString("O"),
                    }
                });

                var connectors = _configService.Connectors;
                var connectorCount = connectors.Count;
                var enabledConnectorCount = connectors.Count(c => c.Enabled);
                var atlasCount = _configService.Atlases.Count;
                // Connectors with a null or blank Type are left out, and grouping is ordinal, so
                // casing splits groups; types A, A, a and blank give A: 2, a: 1.
                var connectorTypes = connectors
                    .Where(c => !string.IsNullOrWhiteSpace(c.Type))
                    .GroupBy(c => c.Type, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

                _logger.LogInformation(
                    "{Component} connectors: {ConnectorCount} ({EnabledCount} enabled), atlases: {AtlasCount}",
                    Product,
                    connectorCount,
                    enabledConnectorCount,
                    atlasCount);

                // Platforms are checked in this order and the first match wins; any other platform
                // is reported as Unknown.
                var os =
                    RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" :
                    RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux" :
                    RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS" :
                    RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD) ? "FreeBSD" :
                    "Unknown";

                // ASPNETCORE_ENVIRONMENT takes precedence; a variable that is set but empty is
                // used as is, and Unknown appears only when both are unset.
                var environment =
                    Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ??
                    Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ??
                    "Unknown";

                _logger.LogInformation("{Component} environment OS: {OS}", Product, RuntimeInformation.OSDescription);
                _logger.LogInformation("{Component} environment architecture: {Architecture}", Product, RuntimeInformation.OSArchitecture);
                _logger.LogInformation("{Component} environment framework: {Framework}", Product, RuntimeInformation.FrameworkDescription);
                _logger.LogInformation("{Component} environment: {Environment}", Product, environment);

                // Counts go out as strings while ConnectorTypes stays a dictionary; OS here is the
                // short platform name, whereas the log lines above carry the full OS description.
                SendDiagnosticsMessage(new MessagePayloadDto
                {
                    Timestamp = DateTime.UtcNow,
                    Product = "Selravo",
                    Component = Product,
                    Instance = _instance.Serial,
                    Version = ConnectorVersion.AssemblyBuild,
                    Message = "Telemetry",
                    Properties = new Dictionary<string, object>
                    {
                        ["SN"] = _instance.Serial ?? "",
                        ["ConnectorCount"] = connectorCount.ToString(),
                        ["EnabledConnectorCount"] = enabledConnectorCount.ToString(),
                        ["AtlasCount"] = atlasCount.ToString(),
                        ["ConnectorTypes"] = connectorTypes,
                        ["OS"] = os,
                        ["Architecture"] = RuntimeInformation.OSArchitecture.ToString(),
                        ["Framework"] = RuntimeInformation.FrameworkDescription,
                        ["Environment"] = environment,
                    }
                });

                // Seed usage on the first cycle, reconcile it afterwards, and report consumption on licensed metrics.
                {
                    // Null when there is no provider, no ILicenseCache or no effective license;
                    // BuildConsumption receives it as is.
                    var metrics = _serviceProvider?.GetService<ILicenseCache>()?.Effective?.Metrics;
                    var entitlementDefaults = _serviceProvider?.GetService<LicenseDefaults>();
                    // The only series is Connectors, set to the total count whether enabled or
                    // not; three connectors with two enabled give 3.
                    var seriesValues = new Dictionary<string, double>(StringComparer.Ordinal)
                    {
                        ["Connectors"] = connectorCount,
                    };
                    var usageTracker = _serviceProvider?.GetService<Selravo.Core.Metrics.IUsageTracker>();
                    // Without a registered tracker, usage is neither seeded nor reconciled, yet
                    // consumption is still reported below.
                    if (usageTracker is not null)
                    {
                        foreach (var (metricKey, value) in seriesValues)
                        {
                            // Seed runs on the first completed pass and Reconcile on every later
                            // one.
                            if (isInitialCycle)
                            {
                                usageTracker.Seed(metricKey, value);
                            }
                            else
                            {
                                usageTracker.Reconcile(metricKey, value);
                            }
                        }
                    }

                    SendDiagnosticsMessage(new MessagePayloadDto
                    {
                        Timestamp = DateTime.UtcNow,
                        Product = "Selravo",
                        Component = Product,
                        Instance = _instance.Serial,
                        Version = ConnectorVersion.AssemblyBuild,
                        Message = "License Telemetry",
                        Properties = new Dictionary<string, object>
                        {
                            ["SN"] = _instance.Serial ?? "",
                            ["Consumption"] = LicenseTelemetryMapper.BuildConsumption(metrics, "Connector", seriesValues, entitlementDefaults),
                        }
                    });

                    // Set only after the License Telemetry message is queued, so a failure
                    // anywhere earlier in this cycle keeps the next cycle seeding.
                    isInitialCycle = false;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // After logging, the loop still waits and runs again, so one failed cycle does not
                // stop diagnostics.
                _logger.LogError(ex, "{Component} diagnostics failed: {Exception}", Product, ex.Message);
            }

            try
            {
                // Waits on the announce subscription, with a one-day limit, before the next cycle;
                // cancellation during the wait ends the loop.
                await subscription.WaitAsync(TimeSpan.FromDays(1), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void SendDiagnosticsMessage(MessagePayloadDto message)
    {
        // PortalClient is resolved anew on each call, so a missing registration only skips this
        // message with a debug log.
        var portalClient = _serviceProvider?.GetService<PortalClient>();

        if (portalClient == null)
        {
            _logger.LogDebug("{Component} skipping {Message} message - PortalClient not registered", Product, message.Message);
            return;
        }

        _logger.LogDebug("{Component} sending {Message} message to Pulse", Product, message.Message);

        // Fire-and-forget so telemetry never stalls the diagnostic loop.
        _ = Task.Run(async () =>
        {
            try
            {
                // CancellationToken.None lets a queued send finish even after the loop is
                // cancelled; send errors are logged as warnings and never reach the loop.
                var result = await portalClient.SendMessageAsync(message, CancellationToken.None);
                _logger.LogDebug("{Component} {Message} message result: {Result}", Product, message.Message, result);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Component} failed to send {Message} message: {Error}", Product, message.Message, ex.Message);
            }
        });
    }
}
