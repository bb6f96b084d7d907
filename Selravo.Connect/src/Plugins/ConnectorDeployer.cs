using Selravo.Connect.Abstractions;
using Selravo.Core.Logging;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Plugins;

/// <summary>
/// The one place a connector plugin instance comes into being and is torn down again.
/// <see cref="DeployAsync"/> resolves the module, constructs the instance with its
/// <c>connectors:{id}:config</c> section and starts it within the create timeout;
/// <see cref="UndeployAsync"/> and <see cref="TeardownAsync"/> stop and dispose it. A failed
/// create leaves a retained record without an instance, and every outcome is a
/// <see cref="DeployOutcome"/> instead of an exception.
/// </summary>
internal sealed class ConnectorDeployer : IConnectorDeployer
{
    private readonly ILogger _logger;
    private readonly IConfiguration _configuration;
    private readonly Func<string, ModuleBinding<IConnectorPluginModule>?> _resolveBinding;
    private readonly PluginInstanceRegistry<PluginInstanceRecord> _instances;
    private readonly string _tempCertRoot;
    private readonly TimeSpan _createTimeout;
    private readonly TimeSpan _disposeGracePeriod;
    private readonly Func<string, IPluginHealthReporter>? _healthReporterFor;
    private readonly Func<string, IPluginConnectionReporter>? _connectionReporterFor;

    public ConnectorDeployer(
        ILogger<ConnectorDeployer> logger,
        IConfiguration configuration,
        Func<string, ModuleBinding<IConnectorPluginModule>?> resolveBinding,
        PluginInstanceRegistry<PluginInstanceRecord> instances,
        ILoggerFactory loggerFactory,
        string tempCertRoot,
        TimeSpan createTimeout,
        TimeSpan disposeGracePeriod,
        Func<string, IPluginHealthReporter>? healthReporterFor = null,
        Func<string, IPluginConnectionReporter>? connectionReporterFor = null)
    {
        _logger = logger;
        _configuration = configuration;
        _resolveBinding = resolveBinding;
        _instances = instances;
        _tempCertRoot = tempCertRoot;
        _createTimeout = createTimeout;
        _disposeGracePeriod = disposeGracePeriod;
        _healthReporterFor = healthReporterFor;
        _connectionReporterFor = connectionReporterFor;
    }

    public async Task<DeployOutcome> DeployAsync(DesiredEntry entry, Action<IConnectorPlugin>? onCreated, CancellationToken cancellationToken)
    {
        var binding = _resolveBinding(entry.Type);
        if (binding is null)
        {
            return DeployOutcome.Failed($"No plugin module loaded for type '{entry.Type}'.");
        }

        var section = _configuration.GetSection($"connectors:{entry.Id}:config");
        var instanceFactory = LogIdentity.CreateBoundFactory(ConnectorLogProperties.Identity(entry.Id, entry.DisplayName));
        var ctx = new ConnectorPluginContext(
            entry.Id,
            section,
            instanceFactory,
            _tempCertRoot,
            entry.Alias,
            _healthReporterFor?.Invoke(entry.Id),
            _connectionReporterFor?.Invoke(entry.Id),
            hostIdentity: () => ConnectorHostIdentity.From(_configuration),
            name: () => _configuration[$"connectors:{entry.Id}:name"]);

        try
        {
            var instance = binding.Module.Create(ctx);
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            budget.CancelAfter(_createTimeout);
            var start = instance.StartAsync(budget.Token);
            // The delay completes only when the budget token is cancelled, by the create timeout
            // or by the caller, so whichever finishes first decides the outcome.
            var completed = await Task.WhenAny(start, Task.Delay(Timeout.Infinite, budget.Token)).ConfigureAwait(false);
            if (!ReferenceEquals(completed, start))
            {
                _ = ObserveAbandonedStartAsync(start, instance, entry.Id);
                throw new TimeoutException(
                    $"Plugin instance '{entry.Id}' of type '{binding.TypeName}' did not finish starting " +
                    $"within {_createTimeout.TotalSeconds:0}s.");
            }

            // Awaiting the already completed start rethrows its fault or cancellation into the
            // catch below.
            await start.ConfigureAwait(false);
            onCreated?.Invoke(instance);
            _instances.Set(entry.Id, new PluginInstanceRecord(entry.Id, binding, ctx, instance, entry.DisplayName));
            return DeployOutcome.Succeeded();
        }
        catch (Exception ex)
        {
            ctx.Dispose();
            // Shutdown tripping the create timeout is not a creation failure.
            if (cancellationToken.IsCancellationRequested)
            {
                return DeployOutcome.ShutdownAbandoned();
            }

            // Keep a record without an instance so the failed id stays known to the registry.
            var retained = new PluginInstanceRecord(entry.Id, binding, ctx, null!, entry.DisplayName);
            _instances.Set(entry.Id, retained);
            _instances.Retain(entry.Id, retained);
            return DeployOutcome.Failed(PluginFailure.Describe(ex));
        }
    }

    public async Task<bool> UndeployAsync(string id, Action<IConnectorPlugin>? onRemoving, CancellationToken cancellationToken)
    {
        // Removal comes first, so a second undeploy of the same id finds nothing.
        var record = _instances.Remove(id);
        if (record is null)
        {
            return false;
        }

        await TeardownAsync(record, onRemoving, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task TeardownAsync(PluginInstanceRecord record, Action<IConnectorPlugin>? onRemoving, CancellationToken cancellationToken)
    {
        if (record.Instance is null)
        {
            // Create failed: there is no instance to stop, only the context to release.
            record.Context.Dispose();
            return;
        }

        onRemoving?.Invoke(record.Instance);
        // Cancel before dispose so a mid-read worker exits on a closed client, not a disposed one.
        record.Context.CancelLifetime();
        try
        {
            var disposeTask = record.Instance.DisposeAsync().AsTask();
            var completed = await Task.WhenAny(disposeTask, Task.Delay(_disposeGracePeriod, cancellationToken)).ConfigureAwait(false);
            if (!ReferenceEquals(completed, disposeTask))
            {
                _logger.LogWarning(
                    "Plugin instance '{Id}' did not finish DisposeAsync within {Grace}s; proceeding without waiting.",
                    record.InstanceId, _disposeGracePeriod.TotalSeconds);
                _ = disposeTask.ContinueWith(
                    t => _logger.LogWarning(t.Exception, "Plugin instance '{Id}' abandoned DisposeAsync finished faulted.", record.InstanceId),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Plugin instance '{Id}' threw during DisposeAsync.", record.InstanceId);
        }
        finally
        {
            record.Context.Dispose();
        }
    }

    /// <summary>
    /// Waits for a start the host stopped waiting on, logs how it ended and disposes the
    /// orphaned instance.
    /// </summary>
    private async Task ObserveAbandonedStartAsync(Task start, IConnectorPlugin instance, string instanceId)
    {
        try
        {
            await start.ConfigureAwait(false);
            _logger.LogWarning(
                "Start of plugin instance '{Id}' completed after the host stopped waiting for it; disposing the orphaned instance.",
                instanceId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Abandoned start of plugin instance '{Id}' ended.", instanceId);
        }

        try
        {
            await instance.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Orphaned plugin instance '{Id}' threw while being disposed.", instanceId);
        }
    }
}
