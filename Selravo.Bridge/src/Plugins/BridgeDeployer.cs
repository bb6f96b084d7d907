using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Logging;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Plugins;

/// <summary>
/// The one place a Bridge plugin instance comes into being and is torn down again.
/// <see cref="DeployAsync"/> resolves the module, constructs the instance with its
/// configuration slice and starts it within the create timeout; <see cref="UndeployAsync"/>
/// stops and disposes it. A failed create leaves a retained record without an instance,
/// and every outcome is a <see cref="DeployOutcome"/> instead of an exception.
/// </summary>
internal sealed class BridgeDeployer : IBridgeDeployer
{
    private readonly PluginInstanceRegistry<PluginInstanceRecord> _registry;
    private readonly ILogger _logger;
    private readonly TimeSpan _createTimeout;
    private readonly TimeSpan _disposeGracePeriod;
    private readonly TryResolveModule _resolveModule;
    private readonly Func<string, IPluginHealthReporter>? _healthFor;
    private readonly Func<string, IPluginConnectionReporter>? _connectionFor;

    public BridgeDeployer(
        PluginInstanceRegistry<PluginInstanceRecord> registry,
        ILoggerFactory loggerFactory,
        ILogger logger,
        TimeSpan createTimeout,
        TimeSpan disposeGracePeriod,
        TryResolveModule resolveModule,
        Func<string, IPluginHealthReporter>? healthFor = null,
        Func<string, IPluginConnectionReporter>? connectionFor = null)
    {
        _registry = registry;
        _logger = logger;
        _createTimeout = createTimeout;
        _disposeGracePeriod = disposeGracePeriod;
        _resolveModule = resolveModule;
        _healthFor = healthFor;
        _connectionFor = connectionFor;
    }

    /// <summary>
    /// Raised with an instance's id when its subscriptions change.
    /// </summary>
    public event Action<string>? InstanceSubscriptionsChanged;

    public async Task<DeployOutcome> DeployAsync(BridgeDeployRequest request, CancellationToken cancellationToken)
    {
        if (!_resolveModule(request.Type, out var module, out var directoryName, out var version))
        {
            return DeployOutcome.Failed($"No plugin module registered for type '{request.Type}'");
        }

        var section = request.Section.GetSection("config");
        var instanceFactory = LogIdentity.CreateBoundFactory(
            BridgeLogProperties.Identity(request.Id, request.Section["name"] ?? request.Id));
        var health = _healthFor?.Invoke(request.Id) ?? NullPluginHealthReporter.Instance;
        var ctx = new BridgePluginContext(
            request.Id,
            section,
            instanceFactory,
            health,
            _connectionFor?.Invoke(request.Id));

        try
        {
            var instance = module.Create(ctx);
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            budget.CancelAfter(_createTimeout);
            var start = instance.StartAsync(budget.Token);
            // The delay completes only when the budget token is cancelled, by the create timeout
            // or by the caller, so whichever finishes first decides the outcome.
            var completed = await Task.WhenAny(start, Task.Delay(Timeout.Infinite, budget.Token))
                .ConfigureAwait(false);
            if (!ReferenceEquals(completed, start))
            {
                // Not awaited on purpose: the start keeps running in the background and this call
                // logs its end and disposes the instance it belongs to.
                ObserveAbandonedStartAsync(start, instance, request.Id);
                throw new TimeoutException(
                    $"Plugin instance '{request.Id}' of type '{module.TypeName}' did not finish starting " +
                    $"within {_createTimeout.TotalSeconds:0}s.");
            }

            // Awaiting the already completed start rethrows its fault or cancellation into the
            // catch below, after the instance the registry never took is disposed.
            try
            {
                await start.ConfigureAwait(false);
            }
            catch
            {
                try
                {
                    await instance.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception disposeEx)
                {
                    _logger.LogWarning(disposeEx, "Plugin instance '{Id}' threw while being disposed after a failed start.",
                        request.Id);
                }

                throw;
            }
            // Hooked only after a successful start, so a failed or abandoned instance never raises
            // subscription changes.
            instance.SubscriptionsChanged += OnInstanceSubscriptionsChanged;
            _registry.Set(request.Id,
                new PluginInstanceRecord(request.Id, module.TypeName, directoryName, version, module, ctx, instance));
            _logger.LogInformation(
                "Plugin instance '{Id}' (Type '{Type}', binding v{Version}) created with {Count} subscription(s).",
                request.Id, module.TypeName, version, instance.Subscriptions.Count);
            return DeployOutcome.Succeeded();
        }
        catch (Exception ex)
        {
            // The context is disposed before the retained record is built, so a retained record
            // always holds a context whose lifetime is already cancelled.
            ctx.Dispose();
            // Shutdown tripping the create timeout is not a creation failure.
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Plugin instance '{Id}' create abandoned: the host is shutting down.",
                    request.Id);
                return DeployOutcome.ShutdownAbandoned();
            }

            // Keep a record without an instance so the failed id stays in the registry.
            var retained = new PluginInstanceRecord(request.Id, module.TypeName, directoryName, version, module, ctx, null);
            // Set is called as well as Retain, so the failed id is visible in the registry in the
            // same way as a live one.
            _registry.Set(request.Id, retained);
            _registry.Retain(request.Id, retained);
            return DeployOutcome.Failed(PluginFailure.Describe(ex));
        }
    }

    public async Task UndeployAsync(string id, CancellationToken cancellationToken = default)
    {
        // Removal comes first, so a second undeploy of the same id finds nothing and returns, and
        // the context is never released twice through this path.
        var record = _registry.Remove(id);
        if (record is null)
        {
            return;
        }

        if (record.Instance is null)
        {
            // Create failed: there is no instance to stop, only the context to release.
            record.Context.Dispose();
            return;
        }

        // Unhooked before teardown so a disposing instance cannot raise a change for an id no
        // longer in the registry.
        record.Instance.SubscriptionsChanged -= OnInstanceSubscriptionsChanged;
        // Cancel before dispose so a mid-read reload worker exits on a closed client, not
        // a disposed one.
        record.Context.CancelLifetime();
        try
        {
            var disposeTask = record.Instance.DisposeAsync().AsTask();
            // Cancelling the token ends only the wait, not the dispose; either way the context is
            // released in the finally block.
            var completed = await Task.WhenAny(disposeTask, Task.Delay(_disposeGracePeriod, cancellationToken))
                .ConfigureAwait(false);
            if (!ReferenceEquals(completed, disposeTask))
            {
                _logger.LogWarning(
                    "Plugin instance '{Id}' did not finish DisposeAsync within {Grace}s; " +
                    "proceeding without waiting. Any rooted host state may delay ALC unload.",
                    record.InstanceId, _disposeGracePeriod.TotalSeconds);
                // Observe the abandoned task so a late DisposeAsync fault does not become an
                // unobserved-task exception.
                disposeTask.ContinueWith(
                    t => _logger.LogWarning(t.Exception, "Plugin instance '{Id}' abandoned DisposeAsync finished faulted.", record.InstanceId),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        catch (Exception ex)
        {
            // The record is already out of the registry, so a throwing dispose still leaves the id
            // removed.
            _logger.LogWarning(ex, "Plugin instance '{Id}' threw during DisposeAsync; force-removing from registry.",
                record.InstanceId);
        }
        finally
        {
            // Runs on every path, including a dispose that was abandoned and is still running.
            record.Context.Dispose();
        }
    }

    /// <summary>
    /// Waits for a start the host stopped waiting on, logs how it ended and disposes the
    /// orphaned instance.
    /// </summary>
    private async Task ObserveAbandonedStartAsync(Task start, IBridgePlugin instance, string instanceId)
    {
        try
        {
            await start.ConfigureAwait(false);
            _logger.LogWarning(
                "Start of plugin instance '{Id}' completed after the host stopped waiting for it; disposing the orphaned instance.",
                instanceId);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation(
                "Abandoned start of plugin instance '{Id}' observed the cancellation and unwound.",
                instanceId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Abandoned start of plugin instance '{Id}' finished faulted.", instanceId);
        }

        try
        {
            // The instance is disposed however the start ended, since the registry never took
            // ownership of it.
            await instance.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Orphaned plugin instance '{Id}' threw while being disposed.", instanceId);
        }
    }

    private void OnInstanceSubscriptionsChanged(IBridgePlugin instance) => InstanceSubscriptionsChanged?.Invoke(instance.Id);
}
