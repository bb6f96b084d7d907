/*
 * Runs the historian as a hosted background service. It keeps one storage dataset per subfolder of
 * the configured data path and reports diagnostics about them. The constructor validates
 * configuration and ends the process with exit code 1 on any fatal setting. It then loads the
 * instance identity and opens every existing dataset folder except the reserved Agent one.
 * Datasets sit in a case-insensitive concurrent dictionary: lookups take no lock, while create,
 * delete and dispose are serialized by a one-slot semaphore. ExecuteAsync runs a loop that, once a
 * day or on an announce signal, sends heartbeat, telemetry and license messages to the portal
 * without waiting for them, and seeds and then reconciles usage metrics. Usage trackers, meters,
 * the license cache and the portal client are resolved from the optional service provider at call
 * time, and are skipped when absent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Serilog;
using Selravo.Core.Configuration;
using Selravo.Core.Licensing;
using Selravo.Historian.App;
using Selravo.Historian.Infrastructure.Licensing;
using Selravo.Starter.Services.Historian;
using Selravo.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Selravo.Core.Metrics;
using Selravo.Portal.Client;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Messages;

namespace Selravo.Historian;

/// <summary>
/// Exposed both as a hosted service, whose ExecuteAsync drives the diagnostics loop, and as
/// IHistorian, for dataset and instance operations that callers may invoke concurrently with that
/// loop.
/// </summary>
public sealed class Historian : BackgroundService, IHistorian
{
    /// <summary>
    /// Used as the value of every {Component} log placeholder, as the Component and Type fields of
    /// portal messages, and as the key handed to InstanceInfo and the path resolver.
    /// </summary>
    private const string Component = "Historian";
    /// <summary>
    /// Subfolder name under the data path that is never opened as a dataset; the match ignores
    /// case, so "agent" is skipped too.
    /// </summary>
    public const string AgentDataFolderName = "Agent";

    // Warn in the diagnostics loop once the effective license is within this window
    // of its expiry date.
    private static readonly TimeSpan LicenseExpiryWarningWindow = TimeSpan.FromDays(30);

    /// <summary>
    /// Resolved data root; each dataset lives in a subfolder named after it, and the same path is
    /// passed to InstanceInfo for loading and saving the identity.
    /// </summary>
    private readonly string _datapPath;
    private readonly ILogger<Historian> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Handle for the configuration reload subscription created in the constructor.
    /// </summary>
    private readonly IDisposable? _configurationReload;
    private readonly IMediator _mediator;
    /// <summary>
    /// Optional; when null, every usage, meter, license-cache and portal call in this class becomes
    /// a no-op.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;
    /// <summary>
    /// Makes Dispose run its work at most once.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Replaced as a whole by SaveInstanceDetails, so a reader sees either the old or the new
    /// identity object.
    /// </summary>
    private InstanceInfo _instanceInfo;
    /// <summary>
    /// Keys ignore case, so "Plant" and "plant" name the same dataset; perDatasetUsage in the
    /// diagnostics loop uses the same comparer.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dataset> _datasets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One-slot lock that serializes CreateDatasetAsync, DeleteDatasetAsync and Dispose; the
    /// read-only lookups do not take it.
    /// </summary>
    private readonly SemaphoreSlim _datasetSemaphore = new(1, 1);

    // Lifecycle events raised while the instance file is being loaded, held until the
    // diagnostics loop can report them.
    private IReadOnlyList<InstanceLifecycleEvent> _pendingLifecycleEvents =
        Array.Empty<InstanceLifecycleEvent>();

    /// <summary>
    /// All startup work runs synchronously here, and fatal problems call Environment.Exit(1)
    /// instead of throwing, so the host never gets an instance with missing configuration or
    /// datasets.
    /// </summary>
    public Historian(
        ILoggerFactory loggerFactory,
        IConfiguration configuration,
        IMediator mediator,
        IServiceProvider? serviceProvider = null
    )
    {
        _loggerFactory = loggerFactory;
        _configuration = configuration;
        // ChangeToken.OnChange fetches a fresh reload token after each change, so
        // OnConfigurationLoad fires on every reload, not just the first.
        _configurationReload = ChangeToken.OnChange(() => _configuration.GetReloadToken(), OnConfigurationLoad);
        _mediator = mediator;
        _serviceProvider = serviceProvider;
        _logger = loggerFactory.CreateLogger<Historian>();

        _logger.LogInformation("{Component} starting ...", Component);
        _logger.LogInformation("{Component} version {Version}", Component, HistorianVersion.AssemblyBuild);
        // The Settings path is only resolved and logged here; nothing else in this class reads it.
        var resolvedSettingsPath = SelravoPathResolver.Resolve(_configuration.GetValue<string>("Settings"), Component, "Settings");
        _logger.LogInformation("{Component} '{Setting}' path configured as {Path}", Component, "Settings", resolvedSettingsPath);
        var portalConnection = PulseConnection.FromConfiguration(_configuration, Component);
        // With auth enabled, both a portal address and a non-blank ClientId are required, or the
        // process exits.
        if (portalConnection.AuthEnabled)
        {
            if (!portalConnection.AddressIsConfigured)
            {
                _logger.LogCritical(
                    "{Component} Auth '{Setting}' is not configured",
                    Component,
                    "Pulse Host/Port"
                );
                Environment.Exit(1);
            }

            if (string.IsNullOrWhiteSpace(portalConnection.ClientId))
            {
                _logger.LogCritical(
                    "{Component} Auth '{Setting}' is not configured",
                    Component,
                    "ClientId"
                );
                Environment.Exit(1);
            }
        }

        // Data is the one mandatory path; a null resolution exits before any directory work.
        _datapPath = SelravoPathResolver.Resolve(_configuration.GetValue<string>("Data"), Component, "Data");
        if (_datapPath == null)
        {
            _logger.LogCritical("{Component} '{Setting}' is not configured", Component, "Data");
            Environment.Exit(1);
        }
        _logger.LogInformation("{Component} '{Setting}' set to {Path}", Component, "Data", _datapPath);

        var resolvedLogsPath = SelravoPathResolver.Resolve(_configuration.GetValue<string>("Logs"), Component, "Logs");
        _logger.LogInformation("{Component} '{Setting}' path configured as {Path}", Component, "Logs", resolvedLogsPath);

        // After validation, an enabled auth setup logs its base URL and client id, while a
        // disabled one only logs that auth is off.
        if (portalConnection.AuthEnabled)
        {
            if (!portalConnection.AddressIsConfigured)
            {
                _logger.LogCritical(
                    "{Component} '{Setting}' is not configured",
                    Component,
                    "Pulse Host/Port"
                );
                Environment.Exit(1);
            }

            if (string.IsNullOrWhiteSpace(portalConnection.ClientId))
            {
                _logger.LogCritical(
                    "{Component} '{Setting}' is not configured",
                    Component,
                    "Auth ClientId"
                );
                Environment.Exit(1);
            }

            _logger.LogInformation(
                "{Component} '{Setting}' configured as {Url} for '{ClientId}'",
                Component,
                "Auth",
                portalConnection.BaseUrl,
                portalConnection.ClientId
            );
        }
        else
        {
            _logger.LogInformation("{Component} '{Setting}' disabled", Component, "Auth");
        }

        // create directory if it doesn't exist
        try
        {
            // Directory.CreateDirectory succeeds silently when the folder already exists; any
            // failure, such as a permission error, exits the process.
            Directory.CreateDirectory(_datapPath);
        }
        catch (Exception ex)
        {
            _logger.LogCritical(
                "{Component} failed to create path {Path}: {Exception}",
                Component,
                _datapPath,
                ex.Message
            );
            Environment.Exit(1);
        }

        // Load the instance identity before anything reads it.
        try
        {
            // Initialize fills _pendingLifecycleEvents through the out parameter; those events are held
            // until the first diagnostics pass and reported then.
            _instanceInfo = InstanceInfo.Initialize(_logger, Component, _datapPath, out _pendingLifecycleEvents);
        }
        catch (Exception ex)
        {
            // Any failure loading the identity exits, so all later code can rely on _instanceInfo
            // being set.
            _logger.LogCritical(
                "{Component} failed to instance information: {Exception}",
                Component,
                ex.Message
            );
            Environment.Exit(1);
        }

        // load storage that already exists - skip the reserved Agent folder
        var paths = Directory.GetDirectories(_datapPath);
        // Every subfolder except Agent is treated as a dataset; one that fails to open stops the
        // whole startup.
        foreach (var path in paths)
        {
            if (string.Equals(Path.GetFileName(path), AgentDataFolderName, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug("{Component} skipping reserved folder {Folder}", Component, AgentDataFolderName);
                continue;
            }
            try
            {
                // .Result blocks the constructor until the dataset is open. A failure inside
                // CreateAsync surfaces as an AggregateException, and that wrapper's message is
                // what gets logged.
                var dataset = Dataset.CreateAsync(path, _loggerFactory, _mediator).Result;
                if (dataset == null)
                {
                    _logger.LogCritical(
                        "{Component} failed to initialize dataset at path {Path}",
                        Component,
                        path
                    );
                    Environment.Exit(1);
                }

                // If two folders yield dataset names that differ only in case, only the first is
                // registered and tracked. Loaded datasets are not counted with TrackUsage here;
                // the first diagnostics pass seeds the Datasets total instead.
                if (_datasets.TryAdd(dataset.Name, dataset))
                    TrackDataset(dataset.Name);
            }
            catch (Exception ex)
            {
                _logger.LogCritical(
                    "{Component} failed to initialize dataset at path {Path}: {Exception}",
                    Component,
                    path,
                    ex.Message
                );
                Environment.Exit(1);
            }
        }

        _logger.LogInformation("{Component} started", Component);
    }

    // Instance identity (serial + optional operator Name/Description).
    public string Serial => _instanceInfo.Serial;
    /// <summary>
    /// Worked out by InstanceInfo on each read, with the component name passed in.
    /// </summary>
    public string? Name => _instanceInfo.DisplayName(Component);
    public string? Description => _instanceInfo.Description;

    public void SaveInstanceDetails(string? name, string? description)
    {
        _instanceInfo = InstanceInfo.Save(
            Component,
            _datapPath,
            string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
            string.IsNullOrWhiteSpace(description) ? null : description.Trim()
        );
    }

    /// <summary>
    /// Returns a snapshot list; datasets added or removed later do not change it.
    /// </summary>
    public Task<List<Dataset>> GetDatasetsAsync()
    {
        return Task.FromResult(_datasets.Values.ToList());
    }

    /// <summary>
    /// Lock-free lookup that ignores case; yields null when no dataset has that name.
    /// </summary>
    public Task<Dataset?> GetDatasetAsync(string name)
    {
        _datasets.TryGetValue(name, out var dataset);
        return Task.FromResult(dataset);
    }

    /// <summary>
    /// Double-checked creation: the unlocked fast path returns an existing dataset, and the recheck
    /// under the semaphore ensures that concurrent callers for one name end up sharing a single
    /// dataset. The folder is named with the name exactly as passed in.
    /// </summary>
    public async Task<Dataset?> CreateDatasetAsync(string name)
    {
        if (_datasets.TryGetValue(name, out var existingDataset))
        {
            return existingDataset;
        }

        await _datasetSemaphore.WaitAsync();
        try
        {
            // Double check after acquiring lock
            if (_datasets.TryGetValue(name, out existingDataset))
            {
                return existingDataset;
            }

            var path = Path.Combine(_datapPath, name);
            var dataset = await Dataset.CreateAsync(path, _loggerFactory, _mediator);
            // Historian datasets are stored raw - purge is disabled.
            await dataset.SetPurgeAgeAsync(0);
            await dataset.SetPurgeSizeAsync(0);
            await dataset.SetLateDataToleranceAsync(0);

            // On a successful add, the Datasets total rises by 1, the new dataset's per-dataset
            // tag metric is set to 0 and the meter starts tracking it; otherwise the new instance
            // is disposed and the stored one is returned.
            if (_datasets.TryAdd(name, dataset))
            {
                TrackUsage("Datasets", 1);
                SeedUsage(HistorianUsageMetrics.TagsIn(name), 0);
                TrackDataset(name);
            }
            else
            {
                _logger.LogWarning("{Component} dataset {Name} was created by another thread", Component, name);
                dataset.Dispose();
                return _datasets[name];
            }

            return dataset;
        }
        finally
        {
            _datasetSemaphore.Release();
        }
    }

    // Usage-metric report (Datasets count, etc.) - optional, resolved at call time.
    private void TrackUsage(string metric, double by)
    {
        // Looks up the tracker on every call; with no provider or no registered tracker, nothing
        // happens.
        _serviceProvider?.GetService<IUsageTracker>()?.Increment(metric, by);
    }

    // Like TrackUsage, but SET (not added to).
    private void SeedUsage(string metric, double value)
    {
        // Seed overwrites the metric with an absolute value, while Increment adds a delta.
        _serviceProvider?.GetService<IUsageTracker>()?.Seed(metric, value);
    }

    // Register the dataset with the dataset meter.
    private void TrackDataset(string name)
    {
        // Resolved per call like the usage tracker; no registered meter means no tracking.
        _serviceProvider?.GetService<HistorianDatasetMeter>()?.TrackDataset(name);
    }

    private void UntrackDataset(string name)
    {
        // Counterpart of TrackDataset, called when a dataset is deleted.
        _serviceProvider?.GetService<HistorianDatasetMeter>()?.UntrackDataset(name);
    }

    /// <summary>
    /// Returns false when the name is unknown or when disposal or directory deletion fails. In the
    /// failure case the entry is already gone and usage already lowered, but the folder may remain
    /// on disk.
    /// </summary>
    public async Task<bool> DeleteDatasetAsync(string datasetName, CancellationToken cancellationToken)
    {
        Dataset? dataset;
        var holdLock = false;
        // A cancellation here throws to the caller before the semaphore is taken, so nothing needs
        // releasing.
        await _datasetSemaphore.WaitAsync(cancellationToken);
        try
        {
            // The entry is removed and usage adjusted under the lock, and the lock is held through
            // disposal and directory deletion, so a CreateDatasetAsync for the same name waits
            // until the old folder is gone.
            if (!_datasets.TryRemove(datasetName, out dataset))
            {
                return false;
            }

            UntrackDataset(datasetName);

            // A deleted dataset holding 1200 tags lowers Datasets by 1 and Tags by 1200.
            TrackUsage("Datasets", -1);
            // The dataset's tags go with it.
            TrackUsage("Tags", -dataset.Count);
            // Zero the deleted dataset's per-dataset tag count immediately.
            SeedUsage(HistorianUsageMetrics.TagsIn(datasetName), 0);
            _logger.LogInformation("{Component} removed dataset {DatasetName} from in-memory collection", Component, datasetName);
            holdLock = true;
        }
        finally
        {
            // Releases only on an early exit (name not found, or a throw during the bookkeeping);
            // otherwise holdLock carries the semaphore into the deletion block below.
            if (!holdLock)
                _datasetSemaphore.Release();
        }

        try
        {
            // The dataset is disposed before its directory is removed.
            dataset.Dispose();
            if (Directory.Exists(dataset.Path))
            {
                // The token only stops the delete from starting; a cancelled token makes the await
                // throw, which the catch turns into a false result.
                await Task.Run(() => Directory.Delete(dataset.Path, recursive: true), cancellationToken);
                _logger.LogInformation("{Component} successfully deleted dataset directory for dataset {DatasetName}", Component, datasetName);
            }
            else
            {
                _logger.LogWarning("Dataset directory for {DatasetName} not found at {Path}", datasetName, dataset.Path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("{Component} error deleting dataset '{DatasetName}': {Exception}", Component, datasetName, ex.Message);
            return false;
        }
        finally
        {
            // Releases the semaphore carried over from the first block, whether deletion succeeded
            // or not.
            _datasetSemaphore.Release();
        }

        return true;
    }

    /// <summary>
    /// The service's whole background work is the diagnostics loop, which runs until the host's
    /// stop token fires.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await DiagnosticsAsync(cancellationToken);
    }

    /// <summary>
    /// Each pass logs and sends diagnostics and updates usage, then waits. firstPass decides
    /// whether usage is seeded or reconciled, and the announce subscription is disposed when the
    /// loop ends.
    /// </summary>
    public async Task DiagnosticsAsync(CancellationToken cancellationToken)
    {
        var firstPass = true;
        // The subscription's WaitAsync ends the daily wait early when it is signalled.
        using var licenseRefresh = AnnounceTrigger.SubscribeFrom(_serviceProvider);
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Flush any license-integrity events recorded while the instance file
                // was loading.
                if (_pendingLifecycleEvents.Count > 0)
                {
                    var integrityVersion = HistorianVersion.AssemblyBuild;
                    foreach (var ev in _pendingLifecycleEvents)
                    {
                        // Only "Mismatch" events become "License Integrity" messages; all other
                        // event types are dropped. Expected carries the event's File property, or
                        // an empty string when that property is absent.
                        if (ev.EventName != "Mismatch")
                        {
                            continue;
                        }

                        SendDiagnosticsMessage(new MessagePayloadDto
                        {
                            Timestamp = DateTime.UtcNow,
                            Product = "Selravo",
                            Component = ev.Component,
                            Instance = ev.Serial,
                            Version = integrityVersion,
                            Message = "License Integrity",
                            Properties = new Dictionary<string, object?>
                            {
                                ["SN"] = ev.Serial,
                                ["Type"] = ev.Component,
                                ["Name"] = Environment.MachineName,
                                ["Expected"] = ev.Properties.TryGetValue("File", out var quarantinedTo) ? quarantinedTo : "",
                            },
                        });
                    }

                    // Cleared only after every event has been sent, so an exception during the
                    // flush leaves the list in place for the next pass.
                    _pendingLifecycleEvents = Array.Empty<InstanceLifecycleEvent>();
                }

                // Instance heartbeat message - sent every pass.
                var instanceMessage = new MessagePayloadDto
                {
                    Timestamp = DateTime.UtcNow,
                    Product = "Selravo",
                    Component = Component,
                    Instance = _instanceInfo.Serial,
                    Version = HistorianVersion.AssemblyBuild,
                    Message = "License Instance",
                    Properties = new Dictionary<string, object?>
                    {
                        ["SN"] = _instanceInfo.Serial ?? "",
                        ["Type"] = Component,
                        ["Name"] = _instanceInfo.DisplayName(Component),
                        ["Created"] = _instanceInfo.Created.ToString("O"),
                    },
                };
                // The heartbeat goes out on every pass, before any metrics are computed.
                SendDiagnosticsMessage(instanceMessage);

                // Calculate metrics once
                var totalSize = 0.0;
                // A dataset whose Size is null counts as 0, and the age is the largest across all
                // datasets. Example: sizes 1.5 and null with ages 10 and 42 give totalSize 1.5 and
                // longestAge 42; with no datasets, all three totals stay 0.
                var totalPoints = 0;
                var longestAge = 0.0;
                // Holds each dataset's count, size and age for the per-dataset usage keys further
                // down.
                var perDatasetUsage = new Dictionary<string, (int Count, double Size, double Age)>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in _datasets.Values)
                {
                    var size = d.Size ?? 0;
                    totalSize += size;
                    totalPoints += d.Count;
                    longestAge = double.Max(longestAge, d.Age);
                    perDatasetUsage[d.Name] = (d.Count, size, d.Age);
                }

                _logger.LogInformation("{Component} tags: {Count}", Component, totalPoints);
                _logger.LogInformation("{Component} size: {Size} GB", Component, totalSize.ToString("0.0"));
                _logger.LogInformation("{Component} age: {Age} days", Component, longestAge.ToString("0.0"));

                // drive space
                double? driveTotalGB = null;
                double? driveFreeGB = null;
                // A null root skips the drive figures, leaving driveTotalGB and driveFreeGB null.
                var rootPath = Path.GetPathRoot(_datapPath);
                if (rootPath != null)
                {
                    var driveInfo = new DriveInfo(rootPath);
                    if (driveInfo.IsReady)
                    {
                        // The byte counts are longs, so each division truncates to whole GB before
                        // conversion to double: 500,000,000,000 bytes gives 465.
                        driveTotalGB = driveInfo.TotalSize / 1024 / 1024 / 1024;
                        driveFreeGB = driveInfo.TotalFreeSpace / 1024 / 1024 / 1024;
                        // Example: 120 GB free of 465 GB total logs 25.8%.
                        var percentFree = (driveFreeGB.Value / driveTotalGB.Value) * 100;
                        _logger.LogInformation(
                            "{Component} space available: {Space} GB ({Percent}%)",
                            Component,
                            driveFreeGB.Value.ToString("0.0"),
                            percentFree.ToString("0.0")
                        );
                    }
                    else
                    {
                        // When the drive is not ready, both drive values stay null and are left
                        // out of liveCounts.
                        _logger.LogCritical("{Component} drive is not ready", Component);
                    }
                }

                // Platforms are checked in order and the first match wins; anything else is
                // reported as "Unknown".
                var os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? "Windows"
                    : RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                        ? "Linux"
                        : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                            ? "macOS"
                            : RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD)
                                ? "FreeBSD"
                                : "Unknown";
                // ASPNETCORE_ENVIRONMENT takes precedence over DOTNET_ENVIRONMENT, and "Unknown"
                // is used when neither is set.
                var environment = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                    ?? System.Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                    ?? "Unknown";

                _logger.LogInformation("{Component} environment OS: {OS}", Component, RuntimeInformation.OSDescription);
                _logger.LogInformation("{Component} environment architecture: {Architecture}", Component, RuntimeInformation.OSArchitecture);
                _logger.LogInformation("{Component} environment framework: {Framework}", Component, RuntimeInformation.FrameworkDescription);
                _logger.LogInformation("{Component} environment: {Environment}", Component, environment);

                // Telemetry message (infrastructure properties).
                var telemetryMessage = new MessagePayloadDto
                {
                    Timestamp = DateTime.UtcNow,
                    Product = "Selravo",
                    Component = Component,
                    Instance = _instanceInfo.Serial,
                    Version = HistorianVersion.AssemblyBuild,
                    Message = "Telemetry",
                    Properties = new Dictionary<string, object?>
                    {
                        ["SN"] = _instanceInfo.Serial ?? "",
                        ["Size"] = totalSize.ToString(),
                        ["Count"] = totalPoints.ToString(),
                        ["Age"] = longestAge.ToString(),
                        ["OS"] = os,
                        ["Architecture"] = RuntimeInformation.OSArchitecture.ToString(),
                        ["Framework"] = RuntimeInformation.FrameworkDescription,
                        ["Environment"] = environment,
                    },
                };
                SendDiagnosticsMessage(telemetryMessage);

                // Effective is null when the cache is missing or holds no current license, and
                // that null carries into the consumption report.
                var licenseCache = _serviceProvider?.GetService<ILicenseCache>();
                var effectiveLicense = licenseCache?.Effective;
                var effective = effectiveLicense?.Metrics;

                // Snapshot gauge-style usage from live storage, computed on every pass.
                var defaults = _serviceProvider?.GetService<LicenseDefaults>();
                // Current usage figures, keyed by metric name (case-sensitive). They feed both the
                // usage tracker and the license consumption report.
                var liveCounts = new Dictionary<string, double>(StringComparer.Ordinal)
                {
                    ["Tags"] = totalPoints,
                    ["Datasets"] = _datasets.Count,
                    ["StoreSize"] = (double)totalSize,
                    ["StoreAge"] = longestAge,
                };
                // Drive keys exist only when the drive was readable on this pass.
                if (driveFreeGB.HasValue)
                    liveCounts["DriveSpaceAvailable"] = driveFreeGB.Value;
                if (driveTotalGB.HasValue)
                    liveCounts["DriveSpaceTotal"] = driveTotalGB.Value;

                // Seed on the first pass, reconcile afterwards - both for the known metrics
                // and for the per-dataset keys (Tags.In / Size.In / Age.In).
                var usage = _serviceProvider?.GetService<IUsageTracker>();
                // Without a registered tracker, usage is neither seeded nor reconciled; the
                // license message is still sent.
                if (usage is not null)
                {
                    // Captures firstPass, so per-dataset keys follow the same seed-then-reconcile
                    // rule as the totals.
                    void SeedOrReconcile(string metric, double value)
                    {
                        if (firstPass)
                            usage.Seed(metric, value);
                        else
                            usage.Reconcile(metric, value);
                    }

                    // Only metrics listed in HistorianUsageMetrics.All that also have a live value
                    // are touched; drive metrics are skipped on passes where the drive was not
                    // ready.
                    foreach (var metric in HistorianUsageMetrics.All)
                    {
                        if (liveCounts.TryGetValue(metric, out var countValue))
                        {
                            if (firstPass)
                                usage.Seed(metric, countValue);
                            else
                                usage.Reconcile(metric, countValue);
                        }
                    }

                    // Covers only datasets that exist now; a deleted dataset's tag key was already
                    // zeroed by DeleteDatasetAsync.
                    foreach (var (name, (tags, size, age)) in perDatasetUsage)
                    {
                        SeedOrReconcile(HistorianUsageMetrics.TagsIn(name), tags);
                        SeedOrReconcile(HistorianUsageMetrics.SizeOf(name), size);
                        SeedOrReconcile(HistorianUsageMetrics.AgeOf(name), age);
                    }
                }

                // License message (licensing - usage against the effective license).
                var licenseMessage = new MessagePayloadDto
                {
                    Timestamp = DateTime.UtcNow,
                    Product = "Selravo",
                    Component = Component,
                    Instance = _instanceInfo.Serial,
                    Version = HistorianVersion.AssemblyBuild,
                    Message = "License Telemetry",
                    Properties = new Dictionary<string, object?>
                    {
                        ["SN"] = _instanceInfo.Serial ?? "",
                        ["Consumption"] = LicenseTelemetryMapper.BuildConsumption(effective, Component, liveCounts, defaults),
                    }
                };
                // Sent after usage is updated, built from the same liveCounts and the optional
                // license defaults.
                SendDiagnosticsMessage(licenseMessage);

                LogLicenseExpiry(licenseCache, effectiveLicense, DateTime.UtcNow);

                // Set only after a pass finishes without an exception, so a failed first pass
                // seeds again on the next pass.
                firstPass = false;

            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop, while any other failure is logged and the loop still
                // waits for the next pass.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError("{Component} diagnostics failed: {Exception}", Component, ex.Message);
            }

            try
            {
                // Wait a day, or until the announce subscription signals.
                await licenseRefresh.WaitAsync(TimeSpan.FromDays(1), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Host shutdown during the wait ends the loop without another pass.
                break;
            }
        }
    }

    // When the effective license sits within LicenseExpiryWarningWindow of its ExpiryDate,
    // log a warning. Without an effective license, report the most recently lapsed one.
    // Non-expiring licenses (null ExpiryDate) never warn.
    private void LogLicenseExpiry(
        ILicenseCache? cache,
        Selravo.Portal.Shared.Licenses.LicenseDto? effective,
        DateTime now
    )
    {
        // Only an effective license with an expiry date can warn; one without an expiry date falls
        // through both branches and logs nothing.
        if (effective?.ExpiryDate is { } expiry)
        {
            var remaining = expiry - now;
            // With 2.3 days left the log says 3 days; a license already past its date still logs,
            // clamped to 0 days.
            if (remaining <= LicenseExpiryWarningWindow)
            {
                _logger.LogWarning(
                    "{Component} license expires in {Days} day(s) on {ExpiryDate:u}",
                    Component,
                    Math.Max(0, (int)Math.Ceiling(remaining.TotalDays)),
                    expiry
                );
            }
        }
        else if (effective is null && cache is not null)
        {
            // No effective license - find the most recently lapsed candidate, if any.
            DateTime? worstLapsed = null;
            foreach (var candidate in cache.All)
            {
                // Picks the latest expiry that is not in the future; candidates with a future or
                // null expiry are ignored.
                if (candidate.ExpiryDate is { } candidateExpiry && candidateExpiry <= now && (worstLapsed is null || candidateExpiry > worstLapsed))
                    worstLapsed = candidateExpiry;
            }

            if (worstLapsed is { } lapsed)
            {
                // Days are rounded down, so a license that lapsed 4.7 days ago is logged as 4
                // days.
                _logger.LogWarning(
                    "{Component} license expired {Days} day(s) ago on {ExpiryDate:u}; no effective license remains",
                    Component,
                    (int)Math.Floor((now - lapsed).TotalDays),
                    lapsed
                );
            }
        }
    }

    /// <summary>
    /// Fire-and-forget: the caller never waits, the send uses CancellationToken.None so host
    /// shutdown does not cancel it, and failures are only logged as warnings.
    /// </summary>
    private void SendDiagnosticsMessage(MessagePayloadDto message)
    {
        // Resolved per message; with no registered client, the message is logged at debug level
        // and dropped.
        var portalClient = _serviceProvider?.GetService<PortalClient>();
        if (portalClient == null)
        {
            _logger.LogDebug("{Component} skipping {Message} message - PortalClient not registered", Component, message.Message);
            return;
        }

        _logger.LogDebug("{Component} sending {Message} message to Pulse", Component, message.Message);
        _ = Task.Run(async () =>
        {
            try
            {
                var metric = await portalClient.SendMessageAsync(message, CancellationToken.None);
                _logger.LogDebug("{Component} {Message} message result: {Result}", Component, message.Message, metric);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("{Component} failed to send {Message} message: {Error}", Component, message.Message, ex.Message);
            }
        });
    }

    /// <summary>
    /// Waits for any running create or delete to finish, then disposes and clears all datasets.
    /// After the semaphore itself is disposed, CreateDatasetAsync and DeleteDatasetAsync can no
    /// longer acquire it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        _datasetSemaphore.Wait();
        try
        {
            foreach (var dataset in _datasets.Values)
            {
                dataset.Dispose();
            }
            _datasets.Clear();
        }
        finally
        {
            _datasetSemaphore.Release();
        }

        _datasetSemaphore.Dispose();
    }

    /// <summary>
    /// Only logs the reload; the paths and auth settings read in the constructor are not re-read.
    /// </summary>
    private void OnConfigurationLoad()
    {
        // Called when the configuration is reloaded
        _logger.LogDebug("{Component} configuration reloaded", Component);
    }
}
