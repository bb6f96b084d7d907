using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Explorer.Providers.Orchestrators;

/// <summary>
/// Per-source health that spans Explorer's independent surfaces (historical
/// and browse). Reporting per-surface last-write-wins would flap: a success on
/// one surface would mask a failure on another. Surfaces instead report through
/// <see cref="SurfaceReporter"/>; the tracker keeps a failing-surface set per
/// source, reports Unhealthy whenever a surface fails, and reports Healthy only
/// when no failing surface remains.
/// </summary>
internal sealed class SourceHealthTracker
{
    public const string Historical = "historical";
    public const string Browse = "browse";

    private readonly PluginRuntimeStore _runtime;
    /// <summary>
    /// Source id to set of failing surface names; the byte value is unused, the inner dictionary
    /// serves as a concurrent set. Both levels use ordinal keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _failing;
    private readonly ILogger _log;

    public SourceHealthTracker(PluginRuntimeStore runtime, ILoggerFactory loggerFactory)
    {
        _runtime = runtime;
        _failing = new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>(StringComparer.Ordinal);
        _log = loggerFactory.CreateLogger<SourceHealthTracker>();
    }

    /// <summary>
    /// The surface is marked failing before reporting, so a concurrent ReportHealthy from another
    /// surface sees it and does not report Healthy.
    /// </summary>
    public void ReportUnhealthy(string sourceId, string surface, string reason)
    {
        _failing.GetOrAdd(sourceId,
            _ => new ConcurrentDictionary<string, byte>(StringComparer.Ordinal))[surface] = 0;
        new PluginHealthReporter(_runtime, sourceId, _log).ReportUnhealthy(reason);
    }

    /// <summary>
    /// Clears only this surface. Healthy goes to the runtime only when no surface of the source is
    /// still failing, e.g. historical healthy while browse fails stays Unhealthy. A source never
    /// reported unhealthy goes straight to Healthy.
    /// </summary>
    public void ReportHealthy(string sourceId, string surface)
    {
        if (_failing.TryGetValue(sourceId, out var surfaces))
        {
            surfaces.TryRemove(surface, out _);
            // An emptied inner set is kept, not removed from the outer map, so a concurrent
            // ReportUnhealthy cannot add to a set that was just dropped.
            if (!surfaces.IsEmpty)
            {
                return;
            }
        }
        new PluginHealthReporter(_runtime, sourceId, _log).ReportHealthy();
    }
}

/// <summary>
/// The per-surface <see cref="IPluginHealthReporter"/> a pipeline holds. It
/// routes into the shared <see cref="SourceHealthTracker"/> so the aggregate
/// health reflects all of Explorer's surfaces for a source.
/// </summary>
internal sealed class SurfaceReporter : IPluginHealthReporter
{
    private readonly SourceHealthTracker _tracker;
    private readonly string _sourceId;
    private readonly string _surface;

    public SurfaceReporter(SourceHealthTracker tracker, string sourceId, string surface)
    {
        _tracker = tracker;
        _sourceId = sourceId;
        _surface = surface;
    }

    public void ReportUnhealthy(string? reason) => _tracker.ReportUnhealthy(_sourceId, _surface, reason);

    public void ReportHealthy() => _tracker.ReportHealthy(_sourceId, _surface);
}
