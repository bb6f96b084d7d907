/*
 * Builds, starts and tears down live source plugin instances, keyed by source id. A deploy
 * resolves the plugin module by type, disposes any instance already registered for the id, creates
 * a new one through the context factory and starts it under a deadline. Only an instance that
 * started is registered, and stored realtime subscriptions for the id are then replayed onto it. A
 * start that misses the deadline is handed to a background observer, which disposes the instance
 * whenever that start finally ends. On every path, disposal failures are logged rather than
 * thrown.
 */
using Selravo.Core.Logging;
using Selravo.Core.Plugins;
using Selravo.Explorer.Services;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Background;

internal sealed class SourceDeployer : ISourceDeployer
{
    private readonly SourceModuleRegistry _modules;
    private readonly SourcePluginContextFactory _contextFactory;
    private readonly PluginInstanceRegistry<SourceInstance> _instances;
    private readonly SubscriptionRegistry _subscriptions;
    private readonly SourceConfigService _configService;
    /// <summary>
    /// Used both as the cancel-after interval of the start token and as the length of the race
    /// timer in DeployAsync.
    /// </summary>
    private readonly TimeSpan _deployTimeout;
    private readonly ILogger<SourceDeployer> _logger;

    public SourceDeployer(SourceModuleRegistry modules,
        SourcePluginContextFactory contextFactory,
        PluginInstanceRegistry<SourceInstance> instances,
        SubscriptionRegistry subscriptions,
        SourceConfigService configService,
        TimeSpan deployTimeout,
        ILogger<SourceDeployer> logger)
    {
        _modules = modules;
        _contextFactory = contextFactory;
        _instances = instances;
        _subscriptions = subscriptions;
        _configService = configService;
        _deployTimeout = deployTimeout;
        _logger = logger;
    }

    /// <summary>
    /// Returns a scope that tags log entries with the source's log identity while it is held.
    /// </summary>
    private IDisposable TagFor(string id) => LogIdentity.PushOneOff(_configService.BuildLogIdentity(id));

    /// <summary>
    /// Fails fast with InvalidOperationException, before touching any existing instance, when the
    /// type is blank or no module is registered for it.
    /// </summary>
    public async Task DeployAsync(string id, string type, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(type))
            throw new InvalidOperationException(
                $"Source '{id}' has no plugin type. Remove it and add it again.");

        if (!_modules.TryGet(type, out var module) || module == null)
            throw new InvalidOperationException(
                $"No source module is registered for type '{type}' (source '{id}'). The persisted " +
                $"record references a source type this build does not provide.");

        // The old instance is removed and disposed before the new one starts, so if the new start
        // fails the id is left with no registered instance.
        await DisposeExistingAsync(id);

        var context = _contextFactory.Create(module, id);
        var instance = module.Create(context);

        var abandonedToObserver = false;
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(_deployTimeout);

            var start = instance.StartAsync(timeoutCts.Token);
            // The start receives a token that cancels after the deadline and also races a timer of
            // the same length. The timer ends early if ct is cancelled, so shutdown abandons a
            // start that has not finished.
            var winner = await Task.WhenAny(start, Task.Delay(_deployTimeout, ct));
            if (!ReferenceEquals(winner, start))
            {
                // Abandoned, never drained. A start that throws after the deadline is observed instead of
                // leaking an unobserved-task exception.
                abandonedToObserver = true;
                ObserveAbandonedStartAsync(start, instance, id, type);
                throw new TimeoutException(
                    $"Deploy of source '{id}' ({type}) did not start within {_deployTimeout.TotalSeconds:0.#}s.");
            }
            await start;
        }
        catch (Exception ex)
        {
            // When the start was abandoned to the observer, IT owns disposing the instance — disposing
            // here too would race the still-running start against its own disposal. SafeDispose swallows
            // the disposal's own exception, so it cannot leak here.
            if (!abandonedToObserver) await SafeDisposeAsync(id, instance);
            // If the caller's token was cancelled, the failure is rethrown as
            // SourceDeployAbandonedException with the original as inner exception; this includes
            // the TimeoutException from an abandoned start. Otherwise the original exception is
            // rethrown.
            if (ct.IsCancellationRequested)
                throw new SourceDeployAbandonedException(id, type, ex);
            throw;
        }

        // Registration happens only after a successful start and before subscriptions are
        // replayed.
        _instances.Set(id, new SourceInstance(id, module, instance));

        await ReplaySubscriptionsAsync(id, instance, ct);
    }

    /// <summary>
    /// The type argument is used only in the log message. With no live instance, the call logs a
    /// warning and returns without throwing.
    /// </summary>
    public async Task UndeployAsync(string id, string type, CancellationToken ct)
    {
        var removed = _instances.Remove(id);
        if (removed == null)
        {
            using var _ = TagFor(id);
            _logger.LogWarning("Undeploy of source '{Id}' ({Type}) skipped: no live instance registered.", id, type);
            return;
        }

        await SafeDisposeAsync(id, removed.Instance);
    }

    /// <summary>
    /// Only plugins implementing ICanSubscribeRealtime get replays. Each stored connection and item
    /// pair is resubscribed in turn, and any failure, including cancellation through ct, is logged
    /// before the loop moves on. The count logged at the end is the number of pairs attempted, not
    /// the number that succeeded.
    /// </summary>
    private async Task ReplaySubscriptionsAsync(string id, ISourcePlugin instance, CancellationToken ct)
    {
        if (instance is not ICanSubscribeRealtime realtime) return;

        var subs = _subscriptions.GetForSource(id);
        if (subs.Count == 0) return;

        foreach (var (connectionId, itemRef) in subs)
        {
            try
            {
                await realtime.SubscribeAsync(connectionId, itemRef, ct);
            }
            catch (Exception ex)
            {
                using var _ = TagFor(id);
                _logger.LogWarning(ex,
                    "Failed to replay subscription (conn '{Conn}') for source '{Id}' after reconstruct.",
                    connectionId, id);
            }
        }

        using (TagFor(id))
        {
            _logger.LogInformation("Replayed {Count} subscription(s) for source '{Id}' after reconstruct.",
                subs.Count, id);
        }
    }

    private async Task DisposeExistingAsync(string id)
    {
        var existing = _instances.Remove(id);
        if (existing != null)
            await SafeDisposeAsync(id, existing.Instance);
    }

    /// <summary>
    /// Awaits DisposeAsync and logs any exception under the source's log tag, so error paths can
    /// dispose without replacing the exception they are handling.
    /// </summary>
    private async Task SafeDisposeAsync(string id, ISourcePlugin instance)
    {
        try
        {
            await instance.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            using var _ = TagFor(id);
            _logger.LogWarning(ex, "Error disposing source instance.");
        }
    }

    /// <summary>
    /// Each outcome of the late start (cancellation, fault or success) ends by disposing the
    /// instance, because the deploy never registered it.
    /// </summary>
    private async Task ObserveAbandonedStartAsync(Task start, ISourcePlugin instance, string id, string type)
    {
        try
        {
            await start.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Abandoned start of source '{Id}' ({Type}) observed the cancellation and unwound.",
                id, type);
            await SafeDisposeAsync(id, instance).ConfigureAwait(false);
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Abandoned start of source '{Id}' ({Type}) finished faulted.", id, type);
            await SafeDisposeAsync(id, instance).ConfigureAwait(false);
            return;
        }

        _logger.LogWarning("Start of source '{Id}' ({Type}) completed after the host stopped waiting for it; " +
                           "disposing the orphaned instance.", id, type);
        await SafeDisposeAsync(id, instance).ConfigureAwait(false);
    }

    private static void Observe(Task task) =>
        task.ContinueWith(t => _ = t.Exception,
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
}

/// <summary>
/// A deploy was abandoned because the host began shutting down.
/// </summary>
internal sealed class SourceDeployAbandonedException : Exception
{
    /// <summary>
    /// The original failure is kept as the inner exception.
    /// </summary>
    public SourceDeployAbandonedException(string id, string type, Exception inner)
        : base($"Deploy of source '{id}' ({type}) abandoned: the host is shutting down.", inner)
    {
    }
}
