using System.Collections.Concurrent;
using System.Net.Sockets;
using CliWrap;
using CliWrap.Exceptions;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Core.Activity;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Metrics;
using Selravo.Starter.Application.Processes;
using Selravo.Starter.Application.Stacks;
using Selravo.Starter.Domain.Errors;
using Selravo.Starter.Enums;
using Selravo.Starter.Hubs;
using Selravo.Starter.Services;
using Selravo.Starter.Services.Abstractions;
using Selravo.Starter.Startup;
using Selravo.Starter.Win32;
using Selravo.Starter.Config.Migration;

namespace Selravo.Starter
{
    public sealed class Service : BackgroundService, IService
    {
        private const string Component = "Service Starter";
        private readonly ConfigService _configService;
        private readonly ILogger<Service> _logger;
        private readonly IHubContext<UiHub, IUiHubClient> _uiHub;
        private readonly JobObjectHandle _jobs;
        private readonly IActivityRecorder _activityRecorder;
        private readonly ServiceLogSink _serviceLogSink;
        private readonly ServiceModuleRegistry _registry;
        private readonly IDesiredServiceSet _desiredSet;
        private readonly TimeProvider _time;
        private readonly IUsageTracker? _usage;
        private readonly IMetricSeriesRegistry? _seriesRegistry;
        private readonly ProcessStableForT _processStableForT;
        private readonly PortOpen _portOpen;

        private volatile bool _shuttingDown;
        private bool _initialized;
        private readonly ConcurrentDictionary<string, byte> _previouslyRunning = new();
        private readonly ConcurrentDictionary<string, byte> _crashedSinceLastStart = new();
        private readonly SemaphoreSlim _initializationLock = new(0, 1);
        private readonly TimeSpan _backgroundServiceDelay = TimeSpan.FromSeconds(5);
        private readonly Dictionary<string, SupervisedService> _processes = new();
        private readonly object _processesLock = new();
        private readonly SupervisionTracker _supervision = new();
        private readonly ConcurrentDictionary<string, DateTimeOffset> _heldSinceUtc = new();
        private readonly ConcurrentDictionary<string, byte> _stoppedByParent = new();
        private readonly ConcurrentDictionary<string, byte> _suspendedByParent = new();

        // Services that have, at some point, been observed to be genuinely running. Used to detect a
        // running -> not-running transition for a service that still has dependents, so those dependents
        // can be held off without waiting out their timeout.
        private readonly ConcurrentDictionary<string, byte> _everReady = new();

        private readonly SemaphoreSlim _reconciliationLock = new(1, 1);
        private IReadOnlyList<StackNode>? _lastPushedTree;

        // Test seam: when set, CreateProcess (used during reconciliation) uses this instead of
        // constructing a real ProcessInfo.
        internal Func<SupervisedService, ProcessInfo>? ProcessFactoryOverride { get; set; }

        // Test seam: when set, "port-open" readiness is decided by this route+probe instead of a real
        // network connect.
        internal Func<string, bool>? PortConnectOverride { get; set; }

        public Service(ConfigService configService, ILogger<Service> logger,
            IHubContext<UiHub, IUiHubClient> uiHub, JobObjectHandle jobs,
            IActivityRecorder activityRecorder, ServiceLogSink serviceLogSink, ServiceModuleRegistry registry,
            IDesiredServiceSet desiredSet, TimeProvider? time = null, IUsageTracker? usage = null,
            IMetricSeriesRegistry? seriesRegistry = null)
        {
            _usage = usage;
            _seriesRegistry = seriesRegistry;
            _configService = configService;
            _logger = logger;
            _uiHub = uiHub;
            _jobs = jobs;
            _activityRecorder = activityRecorder;
            _serviceLogSink = serviceLogSink;
            _registry = registry;
            _desiredSet = desiredSet;
            _time = time ?? TimeProvider.System;
            _processStableForT = new ProcessStableForT(IsServiceRunning, _supervision.LastStartTimeUtc, _time);
            _portOpen = new PortOpen(RouteForService, route => PortConnectOverride is { } seam ? seam(route) : CanConnect(route));
            _configService.ConfigChanged += ConfigService_ConfigChanged;
        }

        private bool IsServiceRunning(string serviceId)
        {
            lock (_processesLock)
                return _processes.TryGetValue(serviceId, out var c) && c.Process?.IsRunning == true;
        }

        private string? RouteForService(string serviceId)
        {
            lock (_processesLock)
                return _processes.TryGetValue(serviceId, out var c) && !string.IsNullOrEmpty(c.Route) ? c.Route : null;
        }

        // Best-effort TCP connectivity probe for a normalized route.
        private static bool CanConnect(string route)
        {
            if (!Uri.TryCreate(route, UriKind.Absolute, out var uri)) return false;
            try
            {
                using var client = new TcpClient();
                var connect = client.ConnectAsync(uri.Host, uri.Port);
                // Waits at most 500 ms. A timed-out or refused connect reports not ready, and the
                // pending connect task is abandoned when the client is disposed.
                return connect.Wait(TimeSpan.FromMilliseconds(500)) && client.Connected;
            }
            catch { return false; }
        }

        private IReadinessProbe ProbeFor(ReadinessProbeKind kind) =>
            kind == ReadinessProbeKind.PortOpen ? _portOpen : _processStableForT;

        private static string DeriveStackName(SupervisedService c) => c.Parent?.Name ?? "";

        private static ActivityReason MapActivitySourceToReason(string oldSourceName) => oldSourceName switch
        {
            "Activated" => ActivityReason.Activated,
            "Deactivated" => ActivityReason.Deactivated,
            "ManualRestart" => ActivityReason.ManualRestart,
            "AutomaticRestart" => ActivityReason.AutomaticRestart,
            "Crash" => ActivityReason.Crash,
            "Suspended" => ActivityReason.Suspended,
            "Shutdown" => ActivityReason.Shutdown,
            "Faulted" => ActivityReason.Faulted,
            "ParentStopped" => ActivityReason.Deactivated,
            "ParentSuspended" => ActivityReason.Suspended,
            _ => ActivityReason.Faulted,
        };

        private static string DeriveOutcome(string action, string oldSourceName) =>
            action == "Start" ? "Running" :
            action == "Stop" ? (oldSourceName switch
            {
                "Faulted" => "Faulted",
                "Suspended" => "Suspended",
                "ParentSuspended" => "Suspended",
                "Shutdown" => "Stopped",
                "Deactivated" => "Stopped",
                _ => "Stopped"
            })
                : "Stopped";

        private async Task RecordActivityAsync(SupervisedService c, string action, string oldSourceName, string? detail = null, CancellationToken ct = default)
        {
            var subject = new EntityRef(c.Key, c.Name, null, DeriveStackName(c));
            var reason = MapActivitySourceToReason(oldSourceName);
            var outcome = DeriveOutcome(action, oldSourceName);
            await _activityRecorder.RecordAsync(subject, reason, outcome, detail, ct);
        }

        /// <summary>
        /// async void because it is wired directly as the ProcessInfo.Exited event handler.
        /// Everything is wrapped in try/catch so a failure can never escape onto the raising
        /// thread.
        /// </summary>
        private async void OnChildExited(SupervisedService service, CommandResult result)
        {
            try
            {
                _logger.LogInformation("{Component} exited {Stack} / {Process} (id {Key}), code {ExitCode}, runtime {Runtime}",
                    Component, DeriveStackName(service), service.Name, service.Key, result.ExitCode, result.RunTime);

                // An exit is counted as a crash only when the service is still meant to run and
                // was not already marked Stopped. StopProcessAsync and RestartProcessAsync set
                // Stopped (or the outcome status) themselves, so deliberate stops and disables
                // land in the else branch.
                if (!_shuttingDown && service.Active && service.Status != Status.Stopped)
                {
                    _usage?.Increment(StarterUsageMetrics.ExitsOf(service.Key), 1);
                    var detail = $"exited with code {result.ExitCode} after {result.RunTime:g}";
                    var suspended = _supervision.RecordExit(service.Key);
                    if (suspended)
                    {
                        service.Status = Status.Suspended;
                        await RecordActivityAsync(service, "Stop", "Suspended", detail);
                    }
                    else
                    {
                        service.Status = Status.Stopped;
                        await RecordActivityAsync(service, "Stop", "Faulted", detail);
                        // Marks the next successful start as AutomaticRestart. StartProcessAsync
                        // consumes this flag, and StopProcessAsync clears it.
                        _crashedSinceLastStart[service.Key] = 0; // next start = AutomaticRestart
                    }
                }
                else
                {
                    service.Status = Status.Stopped; // user-requested stop
                }

                _previouslyRunning.TryRemove(service.Key, out _);

                // Fire-and-forget: this handler is async void, so an exception escaping here would
                // be unobserved. Any fault is logged through the continuation instead. If a
                // reconcile is already in progress, this pass is skipped by the try-lock, and the
                // next periodic pass picks up the exit.
                _ = HandleConfigChangedAsync(CancellationToken.None, forcePush: true).ContinueWith(t =>
                    _logger.LogError(t.Exception, "{Component} reconcile after exit failed", Component),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Component} OnChildExited handler failed for {Stack} / {Process} (id {Key})", Component, DeriveStackName(service), service.Name, service.Key);
            }
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("{Component} waiting for initialization to complete ...", Component);
            // The loop does not start until MarkAsInitialized is called.
            await _initializationLock.WaitAsync(cancellationToken);

            while (!cancellationToken.IsCancellationRequested)
            {
                await HandleConfigChangedAsync(cancellationToken);
                await Task.Delay(_backgroundServiceDelay, cancellationToken);
            }
        }

        public override void Dispose()
        {
            StopAllProcesses();
            base.Dispose();
        }

        private void ConfigService_ConfigChanged(object? sender, EventArgs e)
        {
            _uiHub.Clients.All.UiReceiveConfigChanged();

            // Force a push even if the reconciled tree is unchanged: the UI's response to
            // UiReceiveConfigChanged is a reload of the persisted state, so it must always be told the
            // config changed — regardless of whether the supervision tree happens to be structurally the
            // same. The change guard is for the background path (colour/crash refresh), where an
            // unchanged tree genuinely doesn't warrant a push.
            _ = HandleConfigChangedAsync(CancellationToken.None, forcePush: true).ContinueWith(t =>
                _logger.LogError(t.Exception, "{Component} unhandled error in config change handler", Component),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <param name="forcePush">Push the stack tree even if it is unchanged since the last push. Set
        /// for user-initiated mutations (Activate/Deactivate/Restart, config change, exits), whose UI
        /// reaction is a reload rather than an in-place recolour. The periodic colour refresh leaves it
        /// false so an unchanged tree doesn't spam the UI.</param>
        private async Task HandleConfigChangedAsync(CancellationToken cancellationToken, bool forcePush = false)
        {
            // Non-blocking try: if a reconcile pass is already running, this call is dropped
            // rather than queued. Overlapping calls from exits, config changes and the periodic
            // loop collapse into the pass in flight. A forcePush that loses the race is therefore
            // not pushed by this call.
            // Once shutdown has begun, no pass may start (or restart) a child.
            if (_shuttingDown)
                return;
            var gotLock = await _reconciliationLock.WaitAsync(0);
            if (!gotLock)
                return;

            try
            {
                await MonitorProcessServicesAsync(cancellationToken);

                var snapshot = MapToSummaries(GetProcessSnapshot());
                // Stacks are first-class: build the tree from the grouping records. An empty stack is a
                // real node; an unsupervised instance that still has a record stays pending.
                var stackRecords = _configService.GetStackRecords();
                var tree = StackTreeBuilder.Build(snapshot, stackRecords);

                if (forcePush || !StackTreeBuilder.SnapshotsEqual(_lastPushedTree, tree))
                {
                    _lastPushedTree = tree;
                    _uiHub.Clients.All.UiReceiveStackSnapshot(tree);
                }
            }
            finally
            {
                _reconciliationLock.Release();
            }
        }

        private IReadOnlyList<ProcessSummary> MapToSummaries(IReadOnlyList<SupervisedService> services) =>
            services.Select(c => new ProcessSummary(
                Key: c.Key,
                StackId: c.Parent?.Key ?? c.Key,
                Id: c.Key,
                Name: c.Name,
                Type: c.Type,
                StackName: c.Parent?.Name ?? c.Name,
                Active: c.Active,
                Status: c.Status.ToString(),
                Route: LaunchHelpers.NormalizeRoute((c.Config as IHasNetwork)?.Kestrel),
                StartTime: c.StartTime.HasValue
                    ? new DateTimeOffset(c.StartTime.Value.ToUniversalTime(), TimeSpan.Zero)
                    : null)).ToList();

        /// <summary>
        /// User-driven enable/disable (skip &amp; stay). Updates the row's Enabled flag and lets the next
        /// reconcile pass handle start/stop. Disabling resets the service's crash-loop suspension so the
        /// service gets a fresh boot when it is enabled again.
        /// </summary>
        public async Task<Result> SetProcessActiveAsync(string id, bool active, CancellationToken cancellationToken = default)
        {
            var desired = _desiredSet.GetDesiredSet().FirstOrDefault(d => d.Id == id);
            if (desired == null)
                return Result.Failure(ConfigErrors.InstanceNotFound(id));
            if (desired.Enabled == active)
                return Result.Success();

            // Suspension is reset only on an enabled-to-disabled transition, so re-enabling starts
            // with a clean crash counter.
            if (desired.Enabled && !active)
                _supervision.ResetSupervision(id);

            // Parent-propagated stop and suspend marks are dropped on any toggle, so an explicit
            // user choice overrides them.
            _stoppedByParent.TryRemove(id, out _);
            _suspendedByParent.TryRemove(id, out _);

            var persisted = await _desiredSet.SetEnabledAsync(id, active, cancellationToken);
            return persisted ? Result.Success() : Result.Failure(ConfigErrors.ConfigSaveFailed());
        }

        /// <summary>
        /// On-demand restart of a single service, distinct from a lifecycle Activate/Deactivate toggle.
        /// Serialized against reconciliation so a concurrent reconcile pass can't fight the restart,
        /// collapsing it into one user intent.
        /// </summary>
        public async Task<Result> RestartProcessAsync(string id, CancellationToken cancellationToken = default)
        {
            var desired = _desiredSet.GetDesiredSet().FirstOrDefault(d => d.Id == id);
            if (desired == null)
                return Result.Failure(ConfigErrors.InstanceNotFound(id));

            SupervisedService? service;
            lock (_processesLock)
            {
                _processes.TryGetValue(id, out service);
            }

            // Unknown-to-supervisor or unconfigured services count as success with no action
            // taken.
            if (service == null || service.Config == null)
                return Result.Success();

            // An explicit restart on a disabled service is a no-op: user intent is "off". The UI does
            // not expose Restart for inactive services; this is a backend guard against stale clients.
            if (!service.Active)
                return Result.Success();

            // Waits for the lock, unlike the try-lock used by reconcile. This ensures the restart
            // always happens and no reconcile pass interleaves its own start or stop.
            await _reconciliationLock.WaitAsync(cancellationToken);
            try
            {
                // Stop if we think it's running; otherwise the OnChildExited handler already fired.
                if (service.Process != null && service.Process.IsRunning)
                {
                    await service.Process.StopAsync();
                    // Status is set to Stopped before the Exited event lands, so OnChildExited
                    // classifies this exit as user-requested rather than as a crash.
                    service.Status = Status.Stopped;
                    _previouslyRunning.TryRemove(service.Key, out _);
                }

                // A manual restart is a fresh boot: clear the crash-loop counter/suspension and let the
                // service start, and clear the automatic-restart flag so the next start is
                // ManualRestart, not AutomaticRestart.
                _supervision.ResetSupervision(service.Key);
                _crashedSinceLastStart.TryRemove(service.Key, out _);
                _stoppedByParent.TryRemove(service.Key, out _);
                _suspendedByParent.TryRemove(service.Key, out _);

                await StartProcessAsync(service, sourceOverride: "ManualRestart");
            }
            finally
            {
                _reconciliationLock.Release();
            }

            // Ok() means "no-op for disabled" per the contract; report Failure() only when a genuine
            // attempt to start produced no running process.
            return service.Process?.IsRunning is true
                ? Result.Success()
                : Result.Failure(ProcessErrors.ProcessStartFailed(id));
        }

        private async Task StartProcessAsync(SupervisedService service, string? sourceOverride = null)
        {
            try
            {
                if (service.Process is null || service.Config is null)
                    return;

                if (!service.Process.IsRunning)
                {
                    // A missing config blob is sent as "{}".
                    var configJson = (service.RawConfig ?? new System.Text.Json.Nodes.JsonObject()).ToJsonString();
                    var transport = _registry.TryResolve(service.Type, out var moduleResolution)
                        ? moduleResolution.ConfigTransport
                        : ServiceConfigTransport.PerProperty;
                    if (transport == ServiceConfigTransport.WholeConfigViaFile)
                    {
                        service.Arguments = ConfigFileHandoff.Encode(configJson);
                        service.Process.UseWholeConfigTransport = true;
                    }
                    else
                    {
                        service.Arguments = LaunchHelpers.BuildArguments(configJson);
                    }
                    _supervision.RecordStartAttempt(service.Key);
                    await service.Process.StartAsync(service.Arguments);

                    if (service.Process.ProcessId.HasValue)
                        _jobs.AssignProcess(service.Process.ProcessId.Value);

                    if (service.Process.IsRunning)
                    {
                        // The automatic-restart flag is consumed only when the start actually
                        // produces a running process.
                        var crashedBefore = _crashedSinceLastStart.TryRemove(service.Key, out _);
                        var source = sourceOverride ?? (crashedBefore ? "AutomaticRestart" : "Activated");
                        await RecordActivityAsync(service, "Start", source);
                        _previouslyRunning.TryAdd(service.Key, 0);
                    }
                }

                // Status reflects the real process state after the attempt, even when it was
                // already running.
                service.Status = service.Process.IsRunning ? Status.Running : Status.Stopped;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Component} start failed for {Stack} / {Process} (id {Key})", Component, DeriveStackName(service), service.Name, service.Key);
                _usage?.Increment(StarterUsageMetrics.StartFailuresOf(service.Key), 1);

                // A spawn failure is the cheap, repeatable way a service crashes; write it through the
                // same supervision funnel as a real crash so the loop can't be spun up by deliberately
                // breaking config. Past the threshold the service suspends until it's re-enabled.
                var detail = ex.Message.Length <= 500 ? ex.Message : ex.Message.Substring(0, 500) + "…";
                // A spawn failure counts as an exit in the crash-loop tracker. RecordStartAttempt
                // has already run for this attempt, so repeated launch failures reach the
                // suspension threshold just as repeated crashes do.
                var suspended = _supervision.RecordExit(service.Key);
                if (suspended)
                {
                    service.Status = Status.Suspended;
                    await RecordActivityAsync(service, "Stop", "Suspended", detail);
                }
                else
                {
                    service.Status = Status.Stopped;
                    await RecordActivityAsync(service, "Stop", "Faulted", detail);
                    _crashedSinceLastStart[service.Key] = 0;
                }
            }
        }

        private async Task StopProcessAsync(SupervisedService service, string? sourceOverride = null, Status outcomeStatus = Status.Stopped)
        {
            // Once StopAllProcesses has begun, stops requested by reconciliation are ignored, so
            // shutdown has sole ownership of tearing processes down.
            if (_shuttingDown)
                return;

            try
            {
                if (service.Process != null && service.Process.IsRunning)
                {
                    var source = sourceOverride ?? "Deactivated";
                    // The activity is recorded before the process is stopped. When OnChildExited
                    // then fires, it sees Active false or the outcome status and does not treat
                    // the exit as a crash.
                    await RecordActivityAsync(service, "Stop", source);
                    await service.Process.StopAsync();
                }

                service.Status = outcomeStatus;
                _previouslyRunning.TryRemove(service.Key, out _);
                _crashedSinceLastStart.TryRemove(service.Key, out _);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Component} stop failed for {Stack} / {Process} (id {Key})", Component, DeriveStackName(service), service.Name, service.Key);
            }
        }

        private void StopAllProcesses()
        {
            // Set before the dictionary is cleared so that concurrent StopProcessAsync calls
            // become no-ops. Clearing _processes makes any later reconcile see nothing to manage.
            _shuttingDown = true;
            List<SupervisedService> snapshot;
            lock (_processesLock)
            {
                snapshot = _processes.Values.ToList();
                _processes.Clear();
            }

            foreach (var c in snapshot)
            {
                if (c.Process != null && c.Process.IsRunning)
                {
                    // Blocking waits here, because Dispose is synchronous.
                    RecordActivityAsync(c, "Stop", "Shutdown").GetAwaiter().GetResult();
                    c.Process.StopAsync().GetAwaiter().GetResult();
                }
                else if (c.Process != null)
                {
                    c.Process.StopAsync().GetAwaiter().GetResult();
                }
            }
        }

        // Reconcile running processes against the desired set (rows where Enabled = true). On every
        // call, reconcile the in-memory set against DesiredServiceSet, then start/stop to match.
        private Task MonitorProcessServicesAsync(CancellationToken cancellationToken) =>
            ReconcileAgainst(_desiredSet.GetDesiredSet());

        // Reconciles the in-memory process set and start/stop state against an explicit desired set.
        // Separate from MonitorProcessServicesAsync so tests can drive it with a supplied dependency set.
        internal async Task ReconcileAgainst(IReadOnlyList<DesiredService> desired)
        {
            var buildResult = StartupGraph.Build(desired);
            var graph = buildResult.IsSuccess ? buildResult.Value : null;
            var now = _time.GetUtcNow();

            var toStart = new List<SupervisedService>();
            var toStop = new List<(SupervisedService c, string source, Status outcomeStatus)>();
            var toTrack = new List<string>(); // serviceIds to (re)register usage series for, under the lock
            var toUntrack = new List<string>(); // serviceIds whose usage series are dropped on removal

            lock (_processesLock)
            {
                var remaining = new HashSet<string>(_processes.Keys, StringComparer.Ordinal);

                foreach (var row in desired)
                {
                    remaining.Remove(row.Id);

                    if (!_processes.TryGetValue(row.Id, out var service))
                    {
                        service = new SupervisedService { Key = row.Id, Type = row.Type };
                        _processes[row.Id] = service;
                    }

                    // A desired row is "supervised" the moment the instance exists, regardless of whether
                    // it ends up running. Registering here (not only at start) is what lets an empty stack
                    // — no processes at all — still own its usage series instead of showing a blank panel.
                    toTrack.Add(row.Id);

                    service.Name = row.Name;
                    // Parent is rebuilt on every pass, so a stack rename or a move to another
                    // stack takes effect immediately.
                    service.Parent = new ProcessStackNode { Name = row.StackName, Key = row.StackId };
                    service.Active = row.Enabled;

                    // Materialize IServiceConfig + UiConfig from the persisted blob so downstream
                    // code paths that consult them (Args/Kestrel, etc.) keep working. If the blob
                    // doesn't deserialize against the module's declared ConfigType, fall back to a
                    // fresh default instance rather than skipping the row.
                    service.Config = MaterializeConfig(row);
                    service.RawConfig = row.Config;

                    var network = (service.Config as IHasNetwork)?.Kestrel;
                    service.Route = LaunchHelpers.DeriveRoute(network);

                    if (_registry.TryResolve(row.Type, out var resolution))
                        service.Path = LaunchHelpers.ResolveExePath(resolution.Launch);

                    if (service.Process == null)
                    {
                        service.Process = CreateProcess(service);
                        service.Process.Exited += (_, result) => OnChildExited(service, result);
                    }

                    // A service is "ever observed running" once seen satisfying a plain `started` probe.
                    // Used only to spot the running -> not-running transition of a service that's held
                    // dependents; strict readiness still applies elsewhere.
                    if (_processStableForT.IsReady(service.Key, DependencyCondition.Started))
                        _everReady.TryAdd(service.Key, 0);

                    // Refresh the OnParentStop marks once this service has been started at least once.
                    if (graph != null && _supervision.LastStartTimeUtc(service.Key) is not null)
                        UpdateOnParentStopMarks(graph, service.Key);

                    if (service.Active)
                    {
                        // A hard dependency propagation ("stop now") or a Suspend propagation ("idle now")
                        // wins over every other consideration — including a running process, which must be
                        // brought down rather than treated as already-available.
                        if (_stoppedByParent.ContainsKey(service.Key))
                        {
                            toStop.Add((service, "ParentStopped", Status.Stopped));
                            _heldSinceUtc.TryRemove(service.Key, out _);
                            continue;
                        }
                        if (_suspendedByParent.ContainsKey(service.Key))
                        {
                            toStop.Add((service, "ParentSuspended", Status.Suspended));
                            _heldSinceUtc.TryRemove(service.Key, out _);
                            continue;
                        }

                        if (_supervision.IsSuspended(service.Key))
                        {
                            // Crash-loop / start-failure suspension holds the service at Suspended
                            // regardless of dependencies; it never gets a pending-start status.
                            service.Status = Status.Suspended;
                            _heldSinceUtc.TryRemove(service.Key, out _);
                            continue;
                        }

                        if (service.Process?.IsRunning == true)
                        {
                            _heldSinceUtc.TryRemove(service.Key, out _);
                        }
                        else if (IsEligibleToStart(graph, service.Key, now))
                        {
                            _heldSinceUtc.TryRemove(service.Key, out _);
                            toStart.Add(service);
                        }
                        else
                        {
                            // TryAdd keeps the original timestamp, so held time accumulates across
                            // passes instead of resetting each time.
                            _heldSinceUtc.TryAdd(service.Key, now);
                            service.Status = Status.Waiting;
                        }
                    }
                    else
                    {
                        // Source null makes StopProcessAsync record "Deactivated".
                        toStop.Add((service, null!, Status.Stopped));
                        _heldSinceUtc.TryRemove(service.Key, out _);
                        _stoppedByParent.TryRemove(service.Key, out _);
                        _suspendedByParent.TryRemove(service.Key, out _);
                    }
                }

                // Ids no longer in the desired set are stopped and forgotten entirely, including
                // their usage series.
                foreach (var serviceId in remaining)
                {
                    if (_processes.TryGetValue(serviceId, out var dropped))
                        toStop.Add((dropped, null!, Status.Stopped));
                    toUntrack.Add(serviceId);
                    _processes.Remove(serviceId);
                    _heldSinceUtc.TryRemove(serviceId, out _);
                    _stoppedByParent.TryRemove(serviceId, out _);
                    _suspendedByParent.TryRemove(serviceId, out _);
                    _everReady.TryRemove(serviceId, out _);
                }
            }

            // All stops are awaited before any start. This way, a service that moved between
            // stacks, or a dependent that a parent propagation is stopping, goes down before
            // anything new comes up in the same pass.
            await Task.WhenAll(toStop.Select(t => StopProcessAsync(t.c, t.source, t.outcomeStatus)));
            await Task.WhenAll(toStart.Select(c => StartProcessAsync(c)));

            foreach (var id in toUntrack)
                UntrackService(id);
            // Untrack runs before track, so a removed id's series are gone before the remaining
            // ids re-register. Both run outside _processesLock because the usage and series
            // registries are external calls.
            foreach (var id in toTrack)
                TrackService(id);

            PublishLevels(configuredCount: desired.Count);
        }

        // Registers (and seeds) the per-service usage dimensions + series. Safe to call repeatedly: an
        // existing total is not clobbered, and series registration is idempotent.
        private void TrackService(string serviceId)
        {
            if (_usage is null || string.IsNullOrEmpty(serviceId)) return;

            foreach (var key in new[] { StarterUsageMetrics.ExitsOf(serviceId), StarterUsageMetrics.StartFailuresOf(serviceId) })
            {
                if (_usage.Current(key) is null) _usage.Seed(key, 0);
                _seriesRegistry?.Register(new MetricSeries(key, MetricAggregation.Delta));
            }
            _seriesRegistry?.Register(new MetricSeries(StarterUsageMetrics.UptimeOf(serviceId), MetricAggregation.Last));
        }

        // Drops a removed service's gauge dimension and its series so calculated series stop referencing
        // an entity that no longer exists.
        private void UntrackService(string serviceId)
        {
            if (_usage is null || string.IsNullOrEmpty(serviceId)) return;
            var uptime = StarterUsageMetrics.UptimeOf(serviceId);
            var exits = StarterUsageMetrics.ExitsOf(serviceId);
            var fails = StarterUsageMetrics.StartFailuresOf(serviceId);
            _seriesRegistry?.Deregister(new MetricSeries(uptime, MetricAggregation.Last));
            _seriesRegistry?.Deregister(new MetricSeries(exits, MetricAggregation.Delta));
            _seriesRegistry?.Deregister(new MetricSeries(fails, MetricAggregation.Delta));
            _usage.Remove(uptime);
            _usage.Remove(exits);
            _usage.Remove(fails);
        }

        // Uptime is the live elapsed time as of this call; a stopped service reads 0.
        private void PublishLevels(int configuredCount)
        {
            if (_usage is null) return;

            var now = _time.GetUtcNow().UtcDateTime;
            var snapshot = GetProcessSnapshot();
            var running = 0;
            var suspended = 0;
            foreach (var c in snapshot)
            {
                var live = c.Process?.IsRunning == true;
                if (live) running++;
                if (_supervision.IsSuspended(c.Key)) suspended++;
                // The start time is converted to UTC before subtraction and clamped at zero. For
                // example, a start 90 s ago reports 90, while a stopped service or a start time in
                // the future reports 0.
                var uptime = live && c.StartTime is { } started
                    ? Math.Max(0, (now - started.ToUniversalTime()).TotalSeconds)
                    : 0;
                _usage.Reconcile(StarterUsageMetrics.UptimeOf(c.Key), uptime);
            }
            _usage.Reconcile("Services:Running", running);
            _usage.Reconcile("Services:Configured", configuredCount);
            _usage.Reconcile("Services:Suspended", suspended);
        }

        // Default = Started (process alive). A service is held starting while any of its declared
        // dependencies fails its condition, until the condition holds or the dependency's timeout
        // elapses (held = now − when it first became pending).
        private bool IsEligibleToStart(StartupGraph? graph, string serviceId, DateTimeOffset now)
        {
            if (graph == null)
                return true;
            var unmet = graph.GetParents(serviceId)
                .Where(e => !ProbeFor(e.Probe).IsReady(e.ParentId, e.Condition))
                .ToList();
            if (unmet.Count == 0)
                return true;

            // First pass as pending: heldSince defaults to now, so held time is zero and the
            // service waits. The row in _heldSinceUtc is added by the caller only after this
            // returns false. The shortest timeout among unmet dependencies wins. For example, with
            // unmet timeouts of 30s and 10s, the service starts 10s after it first became pending,
            // even though both parents are still failing.
            var heldSince = _heldSinceUtc.GetValueOrDefault(serviceId, now);
            var deadline = unmet.Min(e => e.Timeout);
            return now - heldSince >= deadline;
        }

        // A dependency can propagate a stop from a parent to its dependents. `OnParentStop = Stop`
        // marks the dependent for stopping while a parent that was once running has stopped; `Suspend`
        // holds the dependent at Suspended instead. A Suspend mark is cleared once every Suspend parent
        // passes its condition again.
        private void UpdateOnParentStopMarks(StartupGraph graph, string serviceId)
        {
            var parents = graph.GetParents(serviceId);
            if (parents.Count == 0)
                return;

            // Stop marks are only ever added here. They are cleared by user enable/disable,
            // restart, or removal of the row.
            var stop = parents.Any(e => e.OnParentStop == OnParentStopAction.Stop && RelevantParentFailing(e));
            if (stop)
                _stoppedByParent.TryAdd(serviceId, 0);

            var suspendEdges = parents.Where(e => e.OnParentStop == OnParentStopAction.Suspend).ToList();
            if (suspendEdges.Count == 0)
            {
                _suspendedByParent.TryRemove(serviceId, out _);
                return;
            }

            if (_suspendedByParent.ContainsKey(serviceId))
            {
                // Re-evaluate the relevant failing parent only: holding alone never clears the mark.
                var parentStillFailing = suspendEdges.Any(
                    e => !ProbeFor(e.Probe).IsReady(e.ParentId, e.Condition));
                if (!parentStillFailing)
                    _suspendedByParent.TryRemove(serviceId, out _);
            }
            else if (suspendEdges.Any(RelevantParentFailing))
            {
                _suspendedByParent.TryAdd(serviceId, 0);
            }
        }

        // An edge counts as failing only when its parent has been observed running before and no longer
        // passes a plain `started` check on its probe.
        private bool RelevantParentFailing(DependencyEdge edge) =>
            _everReady.ContainsKey(edge.ParentId)
            && !ProbeFor(edge.Probe).IsReady(edge.ParentId, DependencyCondition.Started);

        private ProcessInfo CreateProcess(SupervisedService c)
        {
            if (ProcessFactoryOverride != null)
                return ProcessFactoryOverride(c);

            var stackId = c.Parent?.Key ?? string.Empty;
            var stackName = c.Parent?.Name ?? string.Empty;
            return new ProcessInfo(_logger, c.Path, c.Name, c.Key, stackId, stackName, _serviceLogSink);
        }

        /// <summary>
        /// Deserialize the persisted Config blob against the module's declared ConfigType. Falls back
        /// to a fresh instance if serialization fails (malformed JSON, type mismatch) so the row still
        /// reconciles even if its stored blob is unparseable.
        /// </summary>
        private IServiceConfig? MaterializeConfig(DesiredService row)
        {
            if (!_registry.TryResolve(row.Type, out var resolution))
                return null;

            var cls = resolution.ConfigType;
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize(row.Config, cls, LaunchHelpers.ConfigBlobOptions) as IServiceConfig;
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
            {
                _logger.LogWarning("{Component} could not bind config blob for {Id} ({Type}); using defaults: {Error}",
                    Component, row.Id, row.Type, ex.Message);
                // Falls back to the type's parameterless constructor. If the row's type is not
                // registered, Config stays null, and StartProcessAsync then skips the service.
                return Activator.CreateInstance(cls) as IServiceConfig;
            }
        }

        public IReadOnlyList<SupervisedService> GetProcessSnapshot()
        {
            lock (_processesLock)
            {
                return _processes.Values.ToList();
            }
        }

        public IReadOnlyList<ProcessSummary> GetProcessSummaries()
        {
            lock (_processesLock)
            {
                return MapToSummaries(_processes.Values.ToList());
            }
        }

        public SupervisedService? FindService(string id)
        {
            lock (_processesLock)
            {
                return _processes.GetValueOrDefault(id);
            }
        }

        public void MarkAsInitialized()
        {
            // Releases the semaphore only once. A second release would exceed its maximum count of
            // 1 and throw.
            if (!_initialized)
            {
                _initialized = true;
                _initializationLock.Release();
                _logger.LogInformation("{Component} ready to start managed processes", Component);
            }
        }
    }
}
