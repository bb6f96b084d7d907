using System.Collections.Concurrent;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Collectors;

/// <summary>
/// The Collectors page's roster: the latest status per (collector, plugin).
/// Entries are memory-only and self-healing by design:
///   Running      — heartbeat landed within the disconnect timeout
///   Disconnected — no heartbeat within the timeout
///   Stopped      — self-reported stop; removed after one grace window
///   Failure      — reported failure, retained until the next heartbeat
/// Entries are NOT persisted: after a restart the roster fills again from
/// the collectors' next heartbeats.
/// <para>
/// CollectorId is the unique identity; CollectorName is display-only and
/// may collide or be empty.
/// </para>
/// </summary>
public sealed class CollectorRegistry
{
    private readonly ConcurrentDictionary<PluginKey, PluginStatus> _plugins = new();

    public UpsertResult Upsert(string dataset, CollectorStatusRequest request)
    {
        // CollectorId is the unique identity; collectors predating the
        // field leave it null — fall back to the dataset, as for the plugin id.
        var effectiveCollectorId = string.IsNullOrWhiteSpace(request.CollectorId)
            ? dataset
            : request.CollectorId;
        var effectivePluginId = string.IsNullOrWhiteSpace(request.PluginId)
            ? dataset
            : request.PluginId;
        var pluginType = string.IsNullOrWhiteSpace(request.PluginType)
            ? "Unknown"
            : request.PluginType;

        var key = new PluginKey(effectiveCollectorId, effectivePluginId);
        var hadPrevious = _plugins.TryGetValue(key, out var previous);
        // CollectorName is display-only. Keep the last non-empty value when one
        // heartbeat omits it while the ID remains stable.
        var collectorName = string.IsNullOrWhiteSpace(request.CollectorName)
            ? (hadPrevious ? previous.CollectorName : null)
            : request.CollectorName;
        // ToUniversalTime treats an Unspecified kind as local time.
        var status = new PluginStatus(
            effectiveCollectorId,
            collectorName,
            effectivePluginId,
            pluginType,
            dataset,
            FromQuality(request.Quality),
            request.Timestamp.ToUniversalTime());
        // The timestamp is left out, so routine heartbeats report unchanged. A dataset differing
        // only in case also counts as unchanged, though the new casing is stored.
        var changed = !hadPrevious ||
                      previous.Kind != status.Kind ||
                      !string.Equals(previous.CollectorName, status.CollectorName, StringComparison.Ordinal) ||
                      !string.Equals(previous.PluginType, status.PluginType, StringComparison.Ordinal) ||
                      !string.Equals(previous.Dataset, status.Dataset, StringComparison.OrdinalIgnoreCase);
        _plugins[key] = status;
        return new UpsertResult(status, changed);
    }

    public IReadOnlyList<PluginStatus> Snapshot() => _plugins.Values.ToList();

    /// <summary>
    /// Failure, Stopped and Disconnected plugins do not count as feeding.
    /// </summary>
    public bool AnyRunningPluginFeeds(string dataset) =>
        _plugins.Values.Any(p => p.Kind == CollectorStatusKind.Running &&
                                 string.Equals(p.Dataset, dataset, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Applies the self-healing rules; returns what changed (status log).
    /// </summary>
    public IReadOnlyList<CollectorStatusChange> Sweep(
        DateTime nowUtc,
        TimeSpan disconnectTimeout,
        TimeSpan stoppedGrace)
    {
        var changes = new List<CollectorStatusChange>();
        foreach (var (key, status) in _plugins)
        {
            // Comparisons are strict: with a 30 s timeout, a heartbeat at 12:00:00 swept at
            // 12:00:30 stays Running, and at 12:00:31 becomes Disconnected. A future timestamp
            // gives a negative age and never expires.
            var age = nowUtc - status.LastHeartbeatUtc;
            // Failure and Disconnected entries are never removed here; only a new heartbeat
            // changes them.
            if (status.Kind == CollectorStatusKind.Stopped && age > stoppedGrace)
            {
                // The pair overload removes only if the entry still equals this snapshot, so a
                // heartbeat that lands mid-sweep keeps the plugin.
                if (_plugins.TryRemove(new KeyValuePair<PluginKey, PluginStatus>(key, status)))
                    changes.Add(new CollectorStatusChange(status, Removed: true));
            }
            else if (status.Kind == CollectorStatusKind.Running && age > disconnectTimeout)
            {
                var disconnected = status with { Kind = CollectorStatusKind.Disconnected };
                // Same guard: a newer heartbeat replaces the record, so the update fails and
                // Running stands.
                if (_plugins.TryUpdate(key, disconnected, status))
                    changes.Add(new CollectorStatusChange(disconnected, Removed: false));
            }
        }

        return changes;
    }

    /// <summary>
    /// Any other quality byte counts as Running.
    /// </summary>
    internal static CollectorStatusKind FromQuality(byte quality) => quality switch
    {
        24 => CollectorStatusKind.Failure,
        28 => CollectorStatusKind.Stopped,
        _ => CollectorStatusKind.Running
    };
}

/// <summary>
/// CollectorId is the stable collector identity; PluginId scopes it to one
/// plugin within that collector.
/// </summary>
public readonly record struct PluginKey(string CollectorId, string PluginId);

public sealed record PluginStatus(
    string CollectorId,
    string? CollectorName,
    string PluginId,
    string PluginType,
    string Dataset,
    CollectorStatusKind Kind,
    DateTime LastHeartbeatUtc);

public sealed record CollectorStatusChange(
    PluginStatus Plugin,
    bool Removed);

public readonly record struct UpsertResult(PluginStatus Status, bool Changed);
