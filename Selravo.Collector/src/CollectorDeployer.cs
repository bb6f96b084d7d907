using Microsoft.Extensions.Logging;
using MediatR;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Collector.Abstractions;
using Selravo.Collector.Plugins;

namespace Selravo.Collector;

/// <summary>
/// The supervisor's start/stop seam: brings one configured collector instance up into the
/// registry and takes one back down. The supervisor creates no collector plugins and knows
/// no plugin internals (health, observability, conditions stay behind <see cref="CollectorInstance"/>).
/// </summary>
public sealed class CollectorDeployer : ICollectorDeployer
{
    private readonly ILogger<CollectorDeployer> _logger;
    private readonly ConfigService _configService;
    private readonly CollectorPluginHost _pluginManager;
    private readonly PluginInstanceRegistry<CollectorInstance> _registry;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IMediator _mediator;
    private readonly string _dataPath;
    private readonly string _certificatesPath;
    private readonly TimeSpan _deployTimeout;
    private readonly TimeSpan _disposeGracePeriod;
    private readonly Func<string, IPluginHealthReporter> _healthFor;
    private readonly Func<string, IPluginConnectionReporter> _connectionFor;

    private const string Component = "CollectorDeployer";

    public CollectorDeployer(
        ILogger<CollectorDeployer> logger,
        ConfigService configService,
        CollectorPluginHost pluginManager,
        PluginInstanceRegistry<CollectorInstance> registry,
        ILoggerFactory loggerFactory,
        IMediator mediator,
        string dataPath,
        string certificatesPath,
        TimeSpan deployTimeout,
        TimeSpan disposeGracePeriod,
        Func<string, IPluginHealthReporter> healthFor,
        Func<string, IPluginConnectionReporter> connectionFor)
    {
        _logger = logger;
        _configService = configService;
        _pluginManager = pluginManager;
        _registry = registry;
        _loggerFactory = loggerFactory;
        _mediator = mediator;
        _dataPath = dataPath;
        _certificatesPath = certificatesPath;
        _deployTimeout = deployTimeout;
        _disposeGracePeriod = disposeGracePeriod;
        _healthFor = healthFor;
        _connectionFor = connectionFor;
    }

    private ILogger InstanceLogger(CollectorInstanceConfig config) =>
        CollectorIdentityLogger.Tag(
            _loggerFactory.CreateLogger("Selravo.Collector.Instance["+config.Name+"]"),
            config.Id, config.Name);

    /// <summary>
    /// Redeploying the same id always replaces its slot: the prior instance is removed and disposed
    /// to completion before the new one is built, so two instances never hold one id. On success
    /// the outcome is Succeeded and the instance is registered; on timeout, fault or host shutdown
    /// nothing is registered and the partly built instance is disposed.
    /// </summary>
    public async Task<DeployOutcome> DeployAsync(CollectorInstanceConfig config, CancellationToken cancellationToken)
    {
        // Tear down any prior instance first (a redeploy replaces the slot).
        await UndeployAsync(config.Id, true);

        // A null Type is looked up as the empty key, so a missing type ends in the same failed
        // outcome as an unknown one, not in an exception.
        var module = _pluginManager.GetModules().TryGetValue(config.Type ?? "", out var m) ? m : null;
        if (module is null)
        {
            InstanceLogger(config).LogCritical(
                "{Component} no module found for type '{Type}' (instance '{Id}')",
                Component, config.Type, config.Id);
            return DeployOutcome.Failed(
                $"No plugin module registered for type '{config.Type ?? "(null)"}'");
        }

        // Bind the config's historian references to the catalogue's client configs
        // before building the instance: the resulting ResolvedHistorian array is what
        // the collector forwards into. Done just before instance construction so a
        // redeploy re-resolves against the current catalogue.
        config.ResolvedHistorians = _configService.ResolveHistorians(config);

        // The deploy budget is linked to the caller's token, so either host shutdown or the deploy
        // timeout cancels the start. For example, a 30s timeout with no shutdown cancels the start
        // token 30s after this line.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(_deployTimeout);
        CollectorInstance? instance = null;
        try
        {
            instance = new CollectorInstance(config, module, _loggerFactory, _mediator, _dataPath, _certificatesPath,
                _healthFor(config.Id), _connectionFor(config.Id));

            var start = instance.StartAsync(budget.Token);
            // Bound only the wait, not the work on it: the upstream connect can stall past TCP
            // keepalives, so waiting for it unbounded lets one instance hang start-up and reloads
            // behind it. If the budget fires first, the abandoned start is observed in the background.
            if (await Task.WhenAny(start, Task.Delay(Timeout.Infinite, budget.Token)) != start)
            {
                // The instance is not disposed here; the observer disposes it once the abandoned
                // start settles, so disposal never runs alongside a start still in flight.
                _ = ObserveAbandonedStartAsync(start, instance, config.Id);
                instance = null;
                throw new TimeoutException($"Collector '{config.Id}' did not start within {_deployTimeout.TotalSeconds:0}s.");
            }
            // Awaiting the completed start here is what surfaces a faulted start.
            await start;
            // Registration happens only after a completed start, so the registry never holds an
            // instance whose start failed or timed out.
            _registry.Set(config.Id, instance);
            return DeployOutcome.Succeeded();
        }
        catch (Exception ex)
        {
            if (instance is not null)
                await SafeDisposeAsync(instance, config.Id); // release any partially wired upstream resources

            // The caller's token is checked rather than the exception type: a budget timeout also
            // surfaces as a cancellation, and only caller cancellation means the host is stopping.
            if (cancellationToken.IsCancellationRequested)
            {
                // Host shutdown, not a start failure: carry the reason.
                InstanceLogger(config).LogInformation(
                    "{Component} instance '{Id}' start abandoned: the host is shutting down",
                    Component, config.Id);
                return DeployOutcome.ShutdownAbandoned();
            }

            // A cancellation here can only come from the budget, because caller cancellation
            // returned above, so it is reported with the same timeout text as the explicit
            // TimeoutException.
            var error = ex is TimeoutException or OperationCanceledException
                ? $"Collector '{config.Id}' did not start within {_deployTimeout.TotalSeconds:0}s."
                : PluginFailure.Describe(ex);
            InstanceLogger(config).LogCritical(ex,
                "{Component} instance '{Id}' failed to start: {Reason}",
                Component, config.Id, error);
            return DeployOutcome.Failed(error);
        }
    }

    /// <summary>
    /// Stops a running instance and releases its resources but keeps its registry entry,
    /// so it can be started again without a rebuild (the disable path). The stop bounds
    /// itself and abandons a hung plugin stop to the background.
    /// </summary>
    public async Task DisableAsync(string id)
    {
        var instance = _registry.Resolve(id);
        if (instance is null) return;

        var stop = instance.StopAsync();
        // The wait is bounded by the grace period but the stop is not cancelled; a stop that
        // overruns keeps running in the background.
        if (await Task.WhenAny(stop, Task.Delay(_disposeGracePeriod)) == stop)
        {
            try
            {
                await stop;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Component} instance '{Id}' threw while stopping", Component, id);
            }
        }
        else
        {
            _logger.LogWarning("{Component} instance '{Id}' did not stop within {Grace}s; abandoning it to the background",
                Component, id, _disposeGracePeriod.TotalSeconds);
            // Swallow a late stop fault; supervisor teardown is not the message path.
            _ = stop.ContinueWith(
                t => _logger.LogWarning(t.Exception, "{Component} abandoned stop of '{Id}' finished faulted", Component, id),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        // The entry is kept even when the stop was abandoned, so a later start or undeploy still
        // finds this instance.
        _registry.Retain(id, instance);
    }

    public async Task UndeployAsync(string id, bool waitForTeardown = false)
    {
        // Removal comes first, so a concurrent Resolve no longer sees the instance while it is
        // disposed. An unknown id is a no-op.
        var instance = _registry.Remove(id);
        if (instance is null) return;

        // Caller-driven removal can either wait for the plugin to finish its
        // cooperative stop or fall back to an abandoned-stop path when a plugin hangs.
        await SafeDisposeAsync(instance, id, waitForTeardown);
    }

    /// <summary>
    /// Every path ends in disposal, since the deploy has already reported failure and nothing will
    /// register this instance.
    /// </summary>
    private async Task ObserveAbandonedStartAsync(Task start, CollectorInstance instance, string id)
    {
        try
        {
            await start.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("{Component} abandoned start of '{Id}' observed the cancellation and unwound", Component, id);
            await SafeDisposeAsync(instance, id).ConfigureAwait(false);
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Component} abandoned start of '{Id}' finished faulted", Component, id);
            await SafeDisposeAsync(instance, id).ConfigureAwait(false);
            return;
        }
        // A clean completion arrives after the deploy already gave up on it, so the
        // instance is orphaned and is disposed as well.
        _logger.LogWarning("{Component} start of '{Id}' completed after the host stopped waiting for it; disposing the orphaned instance", Component, id);
        await SafeDisposeAsync(instance, id).ConfigureAwait(false);
    }

    /// <summary>
    /// With waitForTeardown the dispose is awaited without limit; otherwise the wait is capped at
    /// the grace period and a slower dispose is left running. Dispose faults are logged and never
    /// rethrown.
    /// </summary>
    private async Task SafeDisposeAsync(CollectorInstance instance, string id, bool waitForTeardown = false)
    {
        var dispose = instance.DisposeAsync().AsTask();
        if (waitForTeardown)
        {
            try
            {
                await dispose;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Component} instance '{Id}' threw while disposing", Component, id);
            }
            return;
        }

        if (await Task.WhenAny(dispose, Task.Delay(_disposeGracePeriod)) == dispose)
        {
            try
            {
                await dispose;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Component} instance '{Id}' threw while disposing", Component, id);
            }
        }
        else
        {
            _logger.LogWarning("{Component} instance '{Id}' did not dispose within {Grace}s; abandoning it to the background",
                Component, id, _disposeGracePeriod.TotalSeconds);
            // Supervisor teardown is not on the message path: swallow any late fault here
            // rather than let it surface unobserved (or as an unobserved-task exception).
            _ = dispose.ContinueWith(
                t => _logger.LogWarning(t.Exception, "{Component} abandoned dispose of '{Id}' finished faulted", Component, id),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
