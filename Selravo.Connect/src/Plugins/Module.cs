using System.Text.Json;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Selravo.Connect.Abstractions;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Host;
using Selravo.Core.Logging.Streaming;
using Selravo.Core.Plugins.Abstractions;
using Microsoft.AspNetCore.StaticFiles;

namespace Selravo.Connect.Plugins;

internal readonly record struct DesiredEntry(string Id, string Type, string Alias, string? Name)
{
    public string DisplayName
    {
        get => !string.IsNullOrWhiteSpace(Name) ? Name : Id;
    }
}

public sealed record PluginStatus(
    string InstanceId,
    string TypeName,
    string DirectoryName,
    long BindingVersion,
    int DescriptorCount,
    Selravo.Core.UI.Contracts.PluginInstanceStatus Status)
{
    // Legacy top-level aliases retained for existing Connector logs/callers
    // without changing the serialized PluginStatus shape.
    public string  State  => Status.State;
    public string? FailureReason => Status.FailureReason;
    public DateTimeOffset? NextAttemptUtc => Status.NextAttemptUtc;
    public string? HealthReason => Status.HealthReason;
    public DateTimeOffset? UnhealthySince => Status.UnhealthySinceUtc;
}

/// <summary>
/// Decorator interposed over the agent's subscription sink. Detects faulted
/// subscriptions (→ plugin unhealthy: the source could not be established or
/// returned an error) and flips back to healthy the moment real rows or a
/// watermark flow. Mirrors the fault detection the sink-driver path does in
/// IngestionWorker. Built per-instance at plugin create; delegates everything
/// to the agent's sink unchanged (Atlas fanout + loopback + telemetry).
/// </summary>
internal sealed class HealthReportingSubscriptionSink : ISubscriptionSink
{
    private readonly ISubscriptionSink _inner;
    private readonly IPluginHealthReporter _health;
    /// <summary>
    /// Set of subscriptions currently in a faulted state; only the keys matter. The plugin is
    /// reported healthy only when this set is empty, so one faulted subscription keeps it unhealthy
    /// until every fault is cleared.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, byte> _faulted = new();

    public HealthReportingSubscriptionSink(ISubscriptionSink inner, IPluginHealthReporter health)
    {
        _inner = inner;
        _health = health;
    }

    public void OnRows(Guid subscriptionId, Selravo.Atlas.Shared.Ingestion.CompoundRowSet rows,
                       Selravo.Atlas.Shared.Ingestion.EmitKind kind, long asOfT)
    {
        // An empty row set proves nothing about the source, so only a block with at least one row
        // clears the fault for this subscription.
        if (rows.RowCount > 0)
            ClearFor(subscriptionId);
        _inner.OnRows(subscriptionId, rows, kind, asOfT);
    }

    public void OnStatus(Guid subscriptionId, Selravo.Atlas.Shared.Ingestion.SubscriptionStatus status, string? reason)
    {
        switch (status)
        {
            // Fault: this subscription could not even be established (404 /
            // source error). Its zero-row block-segments never arrive, so
            // without this the plugin would stay permanently "Live".
            case Selravo.Atlas.Shared.Ingestion.SubscriptionStatus.Faulted:
                // The fault is recorded before the report, so a later ClearFor on another
                // subscription cannot report healthy while this one is still faulted.
                _faulted[subscriptionId] = 0;
                _health.ReportUnhealthy(string.IsNullOrWhiteSpace(reason)
                    ? "A subscription faulted without a reason."
                    : PluginFailure.Clean(reason!));
                break;
            // A fresh establish claims a fault gate back — covers the paths
            // that legitimately emit no w for a while (Replace re-targets,
            // NotFound→Continue, Successor retire-while-attached, and the
            // Disconnected→Active resume on the sink driver's own retry/RCS
            // rotation). RCS-recovery graces are NOT Replace (it classifies
            // ResumeStreamNotFound as Error → Faulted → retain), so gRPC gaps
            // still propagate here as before.
            case Selravo.Atlas.Shared.Ingestion.SubscriptionStatus.Active:
                ClearFor(subscriptionId);
                break;
            // Retiring drops the fault entry without reporting healthy; recovery is left to the
            // next ClearFor on a live subscription.
            case Selravo.Atlas.Shared.Ingestion.SubscriptionStatus.Removed:
                // Every path that retires a sink (Drop.Remove, Replace
                // teardown, Closure) coincides with the plugin deselecting it —
                // the plugin is by definition no longer faulted because of it.
                _faulted.TryRemove(subscriptionId, out _);
                break;
        }
        // Health bookkeeping runs first, then the status goes to the inner sink unchanged for
        // every status, including ones not matched above.
        _inner.OnStatus(subscriptionId, status, reason);
    }

    public void OnWatermark(Guid subscriptionId, long watermarkT)
    {
        // An emitted watermark proves the source produced a block for this
        // subscription (a bookmark-only creation segment is emitted with the
        // REST establish response), so the source is no longer 404'ing. This
        // is what auto-clears the initial-establish fault: it arrives while the
        // subscription is still Active (before the resume(watermark) flips it
        // to Draining at fabric-completion time), where w is live, so it is not
        // the stale post-close tail. The end-of-range flush watermark this would
        // mask is also discarded by the Active guard and can't repopulate the
        // cache, so it always falls into the no-latest defer.
        ClearFor(subscriptionId);
        _inner.OnWatermark(subscriptionId, watermarkT);
    }

    /// <summary>
    /// Removes this subscription's fault, then reports healthy if no faults remain. That report is
    /// sent even when nothing was faulted, so healthy is reported on every row block or watermark
    /// while the set is empty.
    /// </summary>
    private void ClearFor(Guid subscriptionId)
    {
        _faulted.TryRemove(subscriptionId, out _);
        if (_faulted.IsEmpty)
            _health.ReportHealthy();
    }
}

/// <summary>
/// Result reported back to Presentation about whether Apply actually brought
/// the plugin up, so the inspector can distinguish "connecting" from "Failed".
/// Abandoned marks an outcome from an Apply that was superseded by a newer edit
/// before it could report — dropped without touching the status store.
/// </summary>
internal readonly record struct DeployOutcome(bool Started, string? FailureReason, bool Abandoned = false)
{
    /// <summary>
    /// Started with no reason and not abandoned.
    /// </summary>
    public static DeployOutcome Succeeded()
        => new(true, null);

    public static DeployOutcome Failed(string reason)
        => new(false, reason);

    /// <summary>
    /// Abandoned with Started false and no reason, so a caller must check Abandoned before reading
    /// a missing reason as a failure.
    /// </summary>
    public static DeployOutcome ShutdownAbandoned()
        => new(false, null, Abandoned: true);
}

/// <summary>
/// Watches the plugins root for package changes and reloads affected directories.
/// </summary>
public sealed class PluginFileWatcherHostedService : BackgroundService
{
    private readonly ConnectorSupervisor _manager;
    private readonly PluginManagerOptions _options;
    private readonly ILogger<PluginFileWatcherHostedService> _log;
    private global::Selravo.Core.Plugins.PluginFileWatcher? _watcher;

    public PluginFileWatcherHostedService(
        ConnectorSupervisor manager,
        IOptions<PluginManagerOptions> options,
        ILogger<PluginFileWatcherHostedService> log)
    {
        _manager = manager;
        _options = options.Value;
        _log = log;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var pluginsRoot = ResolvePluginsRoot();
        // The watcher calls OnDirectoryChangedAsync once per debounced burst of changes in a
        // single plugin directory.
        _watcher = new global::Selravo.Core.Plugins.PluginFileWatcher(
            pluginsRoot,
            _options.FileWatcherDebounce,
            OnDirectoryChangedAsync,
            _log);

        // When Start fails, the service finishes at once and the host keeps running without live
        // reload; _watcher stays set so StopAsync still stops it.
        if (!_watcher.Start())
        {
            _log.LogWarning(
                "Plugins root '{Root}' does not exist and could not be created; live reload disabled.",
                pluginsRoot);
            return Task.CompletedTask;
        }

        _log.LogInformation("Plugin file watcher active on '{Root}'.", pluginsRoot);
        return Task.CompletedTask;
    }

    private async Task OnDirectoryChangedAsync(string directoryName, CancellationToken cancellationToken)
    {
        // Exceptions are logged and swallowed so a failed reload of one directory never escapes
        // into the watcher's callback and stops reloads of later changes.
        try
        {
            _log.LogInformation("Plugin directory '{Directory}' changed; reloading.", directoryName);
            await _manager.ReloadPluginDirectoryAsync(directoryName, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Reload of plugin directory '{Directory}' failed.", directoryName);
        }
    }

    private string ResolvePluginsRoot()
    {
        // An empty or whitespace path falls back to "Plugins" even when configuration overrides
        // the default with a blank value.
        var raw = string.IsNullOrWhiteSpace(_options.PluginsPath) ? "Plugins" : _options.PluginsPath;
        return SelravoPathResolver.Resolve(raw, "Connector", "Plugins");
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The watcher is stopped before base.StopAsync, so no reload starts while the host is
        // cancelling ExecuteAsync; setting it to null makes a second StopAsync skip it.
        if (_watcher is not null)
        {
            await _watcher.StopAsync().ConfigureAwait(false);
            _watcher = null;
        }
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }
}
