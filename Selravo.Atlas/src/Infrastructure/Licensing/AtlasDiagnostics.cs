using Selravo.Core.Licensing;
using System.Collections.Generic;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Portal.Client;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Portal.Shared.Messages;

namespace Selravo.Atlas.Infrastructure.Licensing;

    /// <summary>BackgroundService wrapper around a shared <see cref="AtlasDiagnosticsSender"/> for Atlas runtime diagnostics.</summary>
    public sealed class AtlasDiagnostics : BackgroundService
    {
        /// <summary>Product component identifier used in Pulse diagnostics.</summary>
        private const string Component = "Atlas";

        /// <summary>Window before license expiry in which the warning is logged.</summary>
        private static readonly TimeSpan LicenseExpiryWarningWindow = TimeSpan.FromDays(30);

        /// <summary>Logger for diagnostics events.</summary>
        private readonly ILogger<AtlasDiagnostics> _logger;

        /// <summary>The Atlas instance serial and creation details reported on each beat.</summary>
        private readonly AtlasInstance _instance;

        /// <summary>Collector of the ontology counts reported on each beat.</summary>
        private readonly AtlasOntologyCounts _ontologyCounts;

        /// <summary>Delivers diagnostics messages to Pulse.</summary>
        private readonly AtlasDiagnosticsSender _sender;

        /// <summary>Service provider used to resolve optional workspace-level dependencies.</summary>
        private readonly IServiceProvider? _serviceProvider;

        /// <summary>Pushes the active-seat count to the Portal on each beat.</summary>
        private readonly IAtlasLicenseConsumptionReporter _consumption;

        /// <summary>Instance lifecycle events (license mismatches) recorded at startup, awaiting delivery on the first beat.</summary>
        private IReadOnlyList<InstanceLifecycleEvent> _pendingLifecycleEvents;

        /// <summary>Initializes a new instance of the <see cref="AtlasDiagnostics"/> class.</summary>
        /// <param name="loggerFactory">Distribution-owned log sink.</param>
        /// <param name="instance">The Atlas instance serial and creation details.</param>
        /// <param name="ontologyCounts">Collector of the ontology counts reported on each beat.</param>
        /// <param name="serviceProvider">Service provider used to resolve optional services such as AnnounceTrigger.</param>
        /// <param name="consumption">Pushes the active-seat count; created from the given dependencies when omitted.</param>
        public AtlasDiagnostics(
            ILoggerFactory loggerFactory,
            AtlasInstance instance,
            AtlasOntologyCounts ontologyCounts,
            IServiceProvider? serviceProvider = null,
            IAtlasLicenseConsumptionReporter? consumption = null)
        {
            _logger = loggerFactory.CreateLogger<AtlasDiagnostics>();
            _instance = instance;
            _ontologyCounts = ontologyCounts;
            _serviceProvider = serviceProvider;
            _sender = new AtlasDiagnosticsSender(_logger, serviceProvider);
            // The default reporter shares this instance's sender, so seat reports follow the same
            // skip-when-no-PortalClient rule.
            _consumption = consumption ?? new AtlasLicenseConsumptionReporter(instance, ontologyCounts, _sender, serviceProvider);
            // Captured once at construction; the loop clears this copy after delivery so the
            // events are sent only on the first successful pass.
            _pendingLifecycleEvents = instance.PendingLifecycleEvents;
        }

        /// <inheritdoc />
        protected override async Task ExecuteAsync(CancellationToken stoppingToken) => await DiagnosticsAsync(stoppingToken);

        /// <summary>Sends Atlas diagnostics at startup and then daily or whenever an announce is triggered.</summary>
        /// <param name="cancellationToken">Token for cancellation.</param>
        public async Task DiagnosticsAsync(CancellationToken cancellationToken)
        {
            // The subscription lets an announce cut the daily wait short; it is disposed when the
            // loop exits.
            using var announceSubscription = AnnounceTrigger.SubscribeFrom(_serviceProvider);
            bool firstBeat = true;

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Lifecycle events recorded at startup are reported once, on the first beat.
                    if (_pendingLifecycleEvents.Count > 0)
                    {
                        // Only "Mismatch" events become License Integrity messages; every other
                        // kind is dropped when the list is cleared below.
                        foreach (InstanceLifecycleEvent lifecycleEvent in _pendingLifecycleEvents)
                        {
                            if (lifecycleEvent.EventName != "Mismatch")
                            {
                                continue;
                            }

                            // These messages carry the event's own component and serial rather
                            // than this instance's, and "Expected" is empty when the event has no
                            // File property.
                            _sender.Send(new MessagePayloadDto
                            {
                                Timestamp = DateTime.UtcNow,
                                Product = "Selravo",
                                Component = lifecycleEvent.Component,
                                Instance = lifecycleEvent.Serial,
                                Version = AtlasVersion.AssemblyBuild,
                                Message = "License Integrity",
                                Properties = new Dictionary<string, object>
                                {
                                    { "SN", lifecycleEvent.Serial },
                                    { "Type", lifecycleEvent.Component },
                                    { "Name", Environment.MachineName },
                                    { "Expected", lifecycleEvent.Properties.TryGetValue("File", out var file) ? file : "" },
                                },
                            });
                        }

                        // Cleared only after the loop completes; if Send throws part-way, the
                        // events stay pending and are sent again in full on the next pass.
                        _pendingLifecycleEvents = Array.Empty<InstanceLifecycleEvent>();
                    }

                    MessagePayloadDto instanceMessage = new()
                    {
                        Timestamp = DateTime.UtcNow,
                        Product = "Selravo",
                        Component = Component,
                        Instance = _instance.Serial,
                        Version = AtlasVersion.AssemblyBuild,
                        Message = "License Instance",
                        Properties = new Dictionary<string, object>
                        {
                            { "SN", _instance.Serial ?? "" },
                            { "Type", Component },
                            { "Name", _instance.Name },
                            { "Created", _instance.Created.ToString("O") },
                        }
                    };

                    _sender.Send(instanceMessage);
                    // If measuring throws, the instance message has already gone out but the
                    // telemetry beat, seat report and expiry check are skipped until the next
                    // pass.
                    AtlasOntologyCountsSnapshot counts = await _ontologyCounts.MeasureAsync(cancellationToken);
                    _logger.LogInformation(
                        "{Component} domains: {DomainCount}, entity types: {EntityTypeCount}, properties: {PropertyCount}, connectors: {ConnectorCount}, worlds: {WorldCount}, instances: {InstanceCount}",
                        Component,
                        counts.DomainCount,
                        counts.EntityTypeCount,
                        counts.PropertyCount,
                        counts.ConnectorCount,
                        counts.WorldCount,
                        counts.InstanceCount);
                    string os = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? "Windows" :
                        System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) ? "Linux" :
                        System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? "macOS" :
                        System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.FreeBSD) ? "FreeBSD" :
                        "Unknown";
                    // ASP.NET Core's variable takes precedence over the generic .NET one, matching
                    // the host's own lookup order.
                    string env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                        ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                        ?? "Unknown";

                    _logger.LogInformation("{Component} environment OS: {OS}", Component, System.Runtime.InteropServices.RuntimeInformation.OSDescription);
                    _logger.LogInformation("{Component} environment architecture: {Architecture}", Component, System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
                    _logger.LogInformation("{Component} environment framework: {Framework}", Component, System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
                    _logger.LogInformation("{Component} environment: {Environment}", Component, env);

                    MessagePayloadDto beatMessage = new MessagePayloadDto
                    {
                        Timestamp = DateTime.UtcNow,
                        Product = "Selravo",
                        Component = Component,
                        Instance = _instance.Serial,
                        Version = AtlasVersion.AssemblyBuild,
                        Message = "Telemetry",
                        Properties = new Dictionary<string, object>
                        {
                            { "SN", _instance.Serial ?? "" },
                            { "DomainCount", counts.DomainCount.ToString() },
                            { "EntityTypeCount", counts.EntityTypeCount.ToString() },
                            { "PropertyCount", counts.PropertyCount.ToString() },
                            { "ConnectorCount", counts.ConnectorCount.ToString() },
                            { "WorldCount", counts.WorldCount.ToString() },
                            { "InstanceCount", counts.InstanceCount.ToString() },
                            {"OS", os },
                            {"Architecture", System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString() },
                            {"Framework", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription },
                            {"Environment", env }
                        }
                    };

                    _sender.Send(beatMessage);
                    // seed is true only for the first pass that gets this far; an earlier
                    // failure leaves it true for the next pass.
                    _consumption.Report(counts, seed: firstBeat);
                    firstBeat = false;
                    // The license cache is resolved on each pass, so a cache registered or updated
                    // after startup is picked up.
                    ILicenseCache? cache = _serviceProvider?.GetService<ILicenseCache>();
                    LogLicenseExpiry(cache, cache?.Effective, DateTime.UtcNow);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { _logger.LogError(ex, "{Component} diagnostics failed: {Exception}", Component, ex.Message); }

                try
                {
                    // The next beat runs after one day or on an announce, whichever comes first;
                    // after a failed pass it also waits a full day.
                    await announceSubscription.WaitAsync(TimeSpan.FromDays(1), cancellationToken);
                }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Logs an expiry warning once the effective license is within
        /// <see cref="LicenseExpiryWarningWindow"/> of its expiry date, and a
        /// warning once no effective license remains. With no effective license,
        /// the most recent expiry among the cached licenses is reported.
        /// </summary>
        /// <param name="cache">Cached licenses, consulted when there is no effective license.</param>
        /// <param name="effective">The effective license, or null when none is installed.</param>
        /// <param name="now">The current time, UTC.</param>
        private void LogLicenseExpiry(ILicenseCache? cache, Selravo.Portal.Shared.Licenses.LicenseDto? effective, DateTime now)
        {
            // An effective license without an expiry date counts as non-expiring; it logs nothing
            // and skips the expired-license check below.
            if (effective?.ExpiryDate is DateTime expires)
            {
                TimeSpan remaining = expires - now;
                // Also fires when the expiry has already passed; the day count is then clamped to
                // 0. For example, 29.2 days remaining rounds up to 30.
                if (remaining <= LicenseExpiryWarningWindow)
                {
                    _logger.LogWarning(
                        "{Component} license expires in {Days} day(s) on {ExpiryDate:u}",
                        Component,
                        Math.Max(0, (int)Math.Ceiling(remaining.TotalDays)),
                        expires);
                }

                return;
            }

            // The expired-license scan runs only when there is no effective license at all.
            if (effective is not null || cache is null)
            {
                return;
            }

            DateTime? lastExpired = null;
            foreach (var license in cache.All)
            {
                // Only licenses already expired are considered, and the latest of them is kept;
                // future or undated licenses are ignored.
                if (license.ExpiryDate is DateTime at && at <= now && (lastExpired is null || at > lastExpired))
                {
                    lastExpired = at;
                }
            }

            if (lastExpired is DateTime lapsed)
            {
                _logger.LogWarning(
                    "{Component} license expired {Days} day(s) ago on {ExpiryDate:u}; no effective license remains",
                    Component,
                    (int)Math.Floor((now - lapsed).TotalDays),
                    lapsed);
            }
        }
    }
