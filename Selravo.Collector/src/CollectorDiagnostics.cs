using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.InteropServices;
using Selravo.Core.Licensing;
using Selravo.Collector.Plugins;
using Selravo.Portal.Client;
using Selravo.Portal.Shared.Messages;
using Selravo.Portal.Shared.Metrics;

namespace Selravo.Collector;

/// <summary>
/// Background diagnostics loop for the Collector.
/// Periodically gathers licence, environment and usage information and sends it to Pulse
/// as messages via the PortalClient until the hosted service is stopping.
/// </summary>
internal sealed class CollectorDiagnostics : BackgroundService
{
    private const string Component = "Collector";
    private readonly ILogger<CollectorDiagnostics> _logger;
    private readonly CollectorInstanceIdentity _instanceIdentity;
    private readonly CollectorSupervisor _collectorManager;
    private readonly IServiceProvider? _serviceProvider;
    /// <summary>
    /// Taken once from the identity at construction and cleared after the first pass that sends
    /// them, so integrity events are reported once per process, not on every pass.
    /// </summary>
    private IReadOnlyList<InstanceLifecycleEvent> _pendingLifecycleEvents;
	
    /// <summary>
    /// Initializes a new instance of the CollectorDiagnostics class.
    /// Creates a logger and takes over the identity's pending lifecycle events.
    /// </summary>
    /// <param name="loggerFactory">Factory for creating loggers</param>
    /// <param name="instanceIdentity">The Instance identity</param>
    /// <param name="collectorManager">Resource registry providing the collector instance</param>
    /// <param name="serviceProvider">DI reference</param>
    public CollectorDiagnostics(ILoggerFactory loggerFactory, CollectorInstanceIdentity instanceIdentity, CollectorSupervisor collectorManager, IServiceProvider? serviceProvider = null)
    {
        _logger = loggerFactory.CreateLogger<CollectorDiagnostics>();
        _instanceIdentity = instanceIdentity;
        _collectorManager = collectorManager;
        _serviceProvider = serviceProvider;
        _pendingLifecycleEvents = instanceIdentity.PendingLifecycleEvents;
    }

    /// <summary>
    /// Background hosted service invoked by the Generic Host.
    /// Delegates to DiagnosticsAsync until cancellation is requested.
    /// </summary>
    /// <param name="stoppingToken">Token used to signal host shutdown</param>
    /// <returns>Task representing the background execution</returns>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await DiagnosticsAsync(stoppingToken);
    }

    /// <summary>
    /// Main diagnostics routine. On each pass it sends any pending licence integrity
    /// events, the licence instance, the environment telemetry and the licence usage
    /// telemetry, then waits for the next announce or at most one day.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to stop the loop</param>
    /// <returns>Task representing the asynchronous diagnostics loop</returns>
    public async Task DiagnosticsAsync(CancellationToken cancellationToken)
    {
        // Subscribe once for the lifetime of the loop.
        using var announce = AnnounceTrigger.SubscribeFrom(_serviceProvider);
        // Marks the first pass so usage figures are seeded once and reconciled on every later
        // pass.
        var firstPass = true;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {

                // Only "Mismatch" events produce a licence integrity message; any other event is
                // dropped when the list is cleared.
                if (_pendingLifecycleEvents.Count > 0)
                {
                    foreach (var ev in _pendingLifecycleEvents)
                    {
                        if (ev.EventName == "Mismatch")
                        {
                            // The expected value comes from the event's "File" property and is
                            // sent as empty text when that property is absent.
                            var licMsg = new MessagePayloadDto
                            {
                                Timestamp = DateTime.UtcNow,
                                Product = "Selravo",
                                Component = ev.Component,
                                Instance = ev.Serial,
                                Version = CollectorVersion.AssemblyBuild,
                                Message = "License Integrity",
                                Properties = new Dictionary<string, object?>
                                {
                                    { "SN", ev.Serial },
                                    { "Type", ev.Component },
                                    { "Name", Environment.MachineName },
                                    { "Expected", ev.Properties.TryGetValue("File", out var f) ? f : "" }
                                }
                            };
                            SendDiagnosticsMessage(licMsg);
                        }
                    }
                    // Cleared even when the list held no mismatch, so events are never looked at
                    // twice.
                    _pendingLifecycleEvents = [];
                }

                // Sent on every pass, so the portal sees the instance at least once a day even
                // with no announce.
                var instanceExists = new MessagePayloadDto
                {
                    Timestamp = DateTime.UtcNow,
                    Product = "Selravo",
                    Component = Component,
                    Instance = _instanceIdentity.Serial,
                    Version = CollectorVersion.AssemblyBuild,
                    Message = "License Instance",
                    Properties = new Dictionary<string, object?>
                    {
                        { "SN", _instanceIdentity.Serial ?? "" },
                        { "Type", Component},
                        { "Name", _instanceIdentity.Name },
                        { "Created", _instanceIdentity.Created.ToString("O") }
                    }
                };
                SendDiagnosticsMessage(instanceExists);

                // Read once so the logged count and the count in the telemetry message are the
                // same value.
                var count = _collectorManager.Instances.Count;
                _logger.LogInformation("{Component} instances: {Count}", Component, count);

                // Environment info collection
                var osDescription = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" :
                                   RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux" :
                                   RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS" :
                                   RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD) ? "FreeBSD" : "Unknown";
                // ASP.NET Core's variable takes precedence over the generic host's, matching the
                // order in which the hosts read them.
                var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ??
                                  Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Unknown";

                // Log environment info
                _logger.LogInformation("{Component} environment OS: {OS}", Component, RuntimeInformation.OSDescription);
                _logger.LogInformation("{Component} environment architecture: {Architecture}", Component, RuntimeInformation.OSArchitecture);
                _logger.LogInformation("{Component} environment framework: {Framework}", Component, RuntimeInformation.FrameworkDescription);
                _logger.LogInformation("{Component} environment: {Environment}", Component, environment);

                var telemetry = new MessagePayloadDto
                {
                    Timestamp = DateTime.UtcNow,
                    Product = "Selravo",
                    Component = Component,
                    Instance = _instanceIdentity.Serial,
                    Version = CollectorVersion.AssemblyBuild,
                    Message = "Telemetry",
                    Properties = new Dictionary<string, object?>
                    {
                        { "SN", _instanceIdentity.Serial ?? "" },
                        { "Count", count.ToString() },
                        { "OS", osDescription },
                        { "Architecture", RuntimeInformation.OSArchitecture.ToString() },
                        { "Framework", RuntimeInformation.FrameworkDescription },
                        { "Environment", environment }
                    }
                };
                SendDiagnosticsMessage(telemetry);

                // Usage consumption: built from the effective licence's metrics and the
                // licence defaults, when those services are registered.
                var consumptionMetrics = _serviceProvider?.GetService<ILicenseCache>()?.Effective?.Metrics;
                var licenseDefaults = _serviceProvider?.GetService<LicenseDefaults>();

                // Ordinal so connection ids differing only in case stay distinct keys. As shown
                // this dictionary stays empty, so the tracker loop below does nothing and the
                // consumption is built from the licence metrics and defaults alone.
                var activeConnections = new Dictionary<string, double>(StringComparer.Ordinal);

                var usageTracker = _serviceProvider?.GetService<Selravo.Core.Metrics.IUsageTracker>();
                if (usageTracker is not null)
                {
                    foreach (var (id, live) in activeConnections)
                    {
                        // Seeding sets the tracker's starting point on the first pass; later
                        // passes reconcile against live values.
                        if (firstPass) usageTracker.Seed(id, live);
                        else           usageTracker.Reconcile(id, live);
                    }
                }

                var metricsMessageGuid = new MessagePayloadDto
                {
                    Timestamp = DateTime.UtcNow,
                    Product = "Selravo",
                    Component = Component,
                    Instance = _instanceIdentity.Serial,
                    Version = CollectorVersion.AssemblyBuild,
                    Message = "License Telemetry",
                    Properties = new Dictionary<string, object?>
                    {
                        { "SN", _instanceIdentity.Serial ?? "" },
                        { "Consumption", LicenseTelemetryMapper.BuildConsumption(
                            consumptionMetrics, Component, activeConnections, licenseDefaults) }
                    }
                };
                SendDiagnosticsMessage(metricsMessageGuid);

                firstPass = false;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Only the message text is logged, so the stack trace of a failed pass is not
                // kept.
                _logger.LogError("{Component} diagnostics failed: {Exception}", Component, ex.Message);
            }

            // Wait for the next announce, or at most one day; cancellation unwinds the loop.
            try
            {
                // An announce triggers an early pass; otherwise the loop runs again after one day.
                // The subscription is created before the loop so no announce between passes is
                // lost.
                await announce.WaitAsync(TimeSpan.FromDays(1), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Sends one diagnostics message to Pulse in the background through the PortalClient,
    /// when it is registered. Failures are logged and not rethrown.
    /// </summary>
    private void SendDiagnosticsMessage(MessagePayloadDto message)
    {
        // Resolved lazily so the loop keeps running when no PortalClient is registered.
        var portalClient = _serviceProvider?.GetService<PortalClient>();
        // With no portal client every message is skipped, and the loop carries on running as
        // usual.
        if (portalClient is null)
        {
            _logger.LogDebug("{Component} skipping {Message} message - PortalClient not registered", Component, message.Message);
            return;
        }
        _logger.LogDebug("{Component} sending {Message} message to Pulse", Component, message.Message);
        // Fire-and-forget so a slow portal never delays the loop; the send uses no cancellation
        // token, so it can outlive host shutdown.
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await portalClient.SendMessageAsync(message, CancellationToken.None);
                _logger.LogDebug("{Component} {Message} message result: {Result}", Component, message.Message, result);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("{Component} failed to send {Message} message: {Error}", Component, message.Message, ex.Message);
            }
        });
    }
}
