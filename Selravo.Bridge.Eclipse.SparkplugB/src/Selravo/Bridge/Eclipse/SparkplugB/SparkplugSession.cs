using System;
using System.Collections.Generic;

using Google.Protobuf;

using Org.Eclipse.Tahu.Protobuf;

using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Eclipse.SparkplugB;

/// <summary>
/// Node-level Sparkplug B session state: birth/death sequence numbers, per-device
/// metric aliases, and per-device metric caches.
/// </summary>
/// <remarks>
/// One publication batch is always one device per MQTT message: a `DBIRTH` if the device
/// has not been born (or was re-born after a reconnect), otherwise a `DDATA` carrying its
/// present metrics. Metric aliases are dropped on every reconnect.
/// </remarks>
internal sealed class SparkplugSession
{
    /// <summary>
    /// Sequence numbers run 0..255 and then wrap; used for both bdSeq and the payload seq, so
    /// changing it changes both.
    /// </summary>
    private const int SeqWrap = 256;

    private readonly string _group;
    private readonly string _node;
    private readonly bool _retainBirths;

    /// <summary>
    /// Stays 0 until the first BeginConnection; NDEATH and NBIRTH must be built after that call so
    /// they carry the same value.
    /// </summary>
    private ulong _bdSeq;
    private ulong _seq;
    private bool _connectedOnce;
    /// <summary>
    /// Keyed by device ID with ordinal comparison, so IDs differing only in case are separate
    /// devices.
    /// </summary>
    private readonly Dictionary<string, DeviceState> _devices = new(StringComparer.Ordinal);
    /// <summary>
    /// Alias counter shared by all devices of the node, so no two metrics on the node get the same
    /// alias; reset to 1 whenever device state is dropped.
    /// </summary>
    private ulong _nextAlias = 1UL;

    /// <summary>
    /// Initialises a new instance of the <see cref="SparkplugSession"/> class.
    /// </summary>
    public SparkplugSession(string groupId, string edgeNodeId, bool retainBirths)
    {
        _group = groupId;
        _node = edgeNodeId;
        _retainBirths = retainBirths;
    }

    /// <summary>Gets the current birth/death certificate sequence number.</summary>
    public ulong BirthDeathSeq => _bdSeq;

    /// <summary>Gets the Node command topic.</summary>
    public string NodeCommandTopic => $"spBv1.0/{_group}/NCMD/{_node}";

    /// <summary>
    /// Starts a new MQTT session: assigns the next <c>bdSeq</c> and drops all device state.
    /// </summary>
    /// <returns>The <c>bdSeq</c> for the new session.</returns>
    public ulong BeginConnection()
    {
        // First connection of a process gets bdSeq 0; every reconnect increments it
        // (wrapping at 256).
        _bdSeq = _connectedOnce ? (_bdSeq + 1) % SeqWrap : 0;
        // Set after computing bdSeq so only the very first call yields 0.
        _connectedOnce = true;
        // The node birth that follows takes seq 0, so the seq must restart before any message of
        // the new session is built.
        _seq = 0;
        _nextAlias = 1;
        foreach (var device in _devices.Values)
        {
            // Invalidate clears aliases and caches and marks each device unborn, so the next batch
            // sends a DBIRTH for every device instead of DDATA with stale aliases.
            device.Invalidate();
        }

        return _bdSeq;
    }

    /// <summary>Builds the Node death certificate carrying the current <c>bdSeq</c>.</summary>
    public SparkplugMessage BuildNodeDeath()
    {
        // The death certificate takes no sequence number; it keeps seq 0 and leaves the running
        // counter unchanged.
        var payload = new Payload { Seq = 0 };
        payload.Metrics.Add(BdSeqMetric());
        return new SparkplugMessage($"spBv1.0/{_group}/NDEATH/{_node}", payload.ToByteArray(), false);
    }

    /// <summary>Builds the Node birth certificate (<c>bdSeq</c> plus rebirth-request flag).</summary>
    public SparkplugMessage BuildNodeBirth(DateTime nowUtc)
    {
        // Takes the next seq; after BeginConnection or Rebirth that is 0.
        var payload = new Payload { Timestamp = SparkplugMetricMapping.ToUnixMilliseconds(nowUtc), Seq = TakeSeq() };
        payload.Metrics.Add(BdSeqMetric());
        payload.Metrics.Add(new Payload.Types.Metric
        {
            Name = "Node Control/Rebirth",
            Timestamp = SparkplugMetricMapping.ToUnixMilliseconds(nowUtc),
            Datatype = SparkplugDataType.Boolean,
            BooleanValue = false,
        });
        return new SparkplugMessage($"spBv1.0/{_group}/NBIRTH/{_node}", payload.ToByteArray(), _retainBirths);
    }

    /// <summary>
    /// Builds the messages for one publication batch: for each row (device group), either a
    /// full birth certificate or a data message with the row's present metrics. Rows without
    /// any present metric produce no message.
    /// </summary>
    public IReadOnlyList<SparkplugMessage> BuildData(IReadOnlyList<SparkplugDeviceRow> rows)
    {
        var messages = new List<SparkplugMessage>(rows.Count);

        foreach (var row in rows)
        {
            // A device seen for the first time gets empty state and is therefore born in this same
            // batch.
            if (!_devices.TryGetValue(row.DeviceId, out var device))
            {
                device = new DeviceState();
                _devices[row.DeviceId] = device;
            }

            if (!device.Born)
            {
                // A birth lists every sample in the row, including absent ones sent as null, so
                // the cache and aliases hold the row's full metric set.
                messages.Add(BuildDeviceBirth(row.DeviceId, device, row.Metrics, row.TimestampUtc));
                continue;
            }

            var dataMessage = BuildDeviceData(row, device);
            // Null means the row had no present sample, so the device gets no message.
            if (dataMessage is { } changed)
            {
                messages.Add(changed);
            }
        }

        return messages;
    }

    /// <summary>
    /// Builds a fresh Node birth plus device births for everything already known — used to
    /// answer a rebirth request. Resets the Payload sequence to zero.
    /// </summary>
    public IReadOnlyList<SparkplugMessage> Rebirth(DateTime nowUtc)
    {
        // Must come before BuildNodeBirth so the new NBIRTH carries seq 0 and the device births
        // follow it as 1, 2, and so on.
        _seq = 0;
        var messages = new List<SparkplugMessage> { BuildNodeBirth(nowUtc) };
        foreach (var (deviceId, device) in _devices)
        {
            // Devices never born or with an empty cache are skipped; births with no metrics would
            // say nothing.
            if (!device.Born || device.Order.Count <= 0)
            {
                continue;
            }

            messages.Add(BuildDeviceBirthFromCache(deviceId, device, nowUtc));
        }

        return messages;
    }

    /// <summary>Forgets all device aliases/caches without ending the session (rebirth reset).</summary>
    public void ResetDevices()
    {
        // Does not touch _seq or bdSeq, so the node session goes on; only device births repeat on
        // the next batch.
        _nextAlias = 1;
        foreach (var device in _devices.Values)
        {
            device.Invalidate();
        }
    }

    private SparkplugMessage BuildDeviceBirth(
        string deviceId,
        DeviceState device,
        IReadOnlyList<SparkplugMetricSample> samples,
        DateTime tsUtc)
    {
        var ts = SparkplugMetricMapping.ToUnixMilliseconds(tsUtc);
        var payload = new Payload { Timestamp = ts, Seq = TakeSeq() };

        foreach (var sample in samples)
        {
            var alias = AssignAlias(device, sample.Name);
            // An absent sample still appears in the birth, as a null metric with its declared
            // type.
            var isNull = !sample.IsPresent || sample.IsNull;
            var metric = new Payload.Types.Metric
            {
                Name = sample.Name,
                Alias = alias,
                Timestamp = ts,
                Datatype = SparkplugMetricMapping.DataTypeFor(sample.Type),
            };

            if (isNull)
            {
                metric.IsNull = true;
            }
            else
            {
                SparkplugMetricMapping.SetValue(metric, sample.Type, sample.Value);
            }

            // Caching happens in row order, which fixes the metric order of later rebirths from
            // the cache.
            device.Cache(sample.Name, sample.Type, isNull ? null : sample.Value, isNull);
            payload.Metrics.Add(metric);
        }

        // Set only after all metrics have aliases, so later DDATA for this device can send aliases
        // alone.
        device.Born = true;
        return new SparkplugMessage($"spBv1.0/{_group}/DBIRTH/{_node}/{deviceId}", payload.ToByteArray(), _retainBirths);
    }

    private SparkplugMessage BuildDeviceBirthFromCache(string deviceId, DeviceState device, DateTime nowUtc)
    {
        var ts = SparkplugMetricMapping.ToUnixMilliseconds(nowUtc);
        var payload = new Payload { Timestamp = ts, Seq = TakeSeq() };

        foreach (var name in device.Order)
        {
            var cached = device.Cached(name);
            // Aliases are kept through a rebirth from cache: AssignAlias returns the existing
            // alias, so values in flight stay valid.
            var alias = AssignAlias(device, name);
            var metric = new Payload.Types.Metric
            {
                Name = name,
                Alias = alias,
                Timestamp = ts,
                Datatype = SparkplugMetricMapping.DataTypeFor(cached.Type),
            };

            if (cached.IsNull)
            {
                metric.IsNull = true;
            }
            else
            {
                SparkplugMetricMapping.SetValue(metric, cached.Type, cached.Value);
            }

            payload.Metrics.Add(metric);
        }

        return new SparkplugMessage($"spBv1.0/{_group}/DBIRTH/{_node}/{deviceId}", payload.ToByteArray(), _retainBirths);
    }

    private SparkplugMessage? BuildDeviceData(SparkplugDeviceRow row, DeviceState device)
    {
        var ts = SparkplugMetricMapping.ToUnixMilliseconds(row.TimestampUtc);
        var payload = new Payload { Timestamp = ts };
        var changed = 0;

        foreach (var sample in row.Metrics)
        {
            if (!sample.IsPresent)
            {
                continue;
            }

            var metric = new Payload.Types.Metric { Timestamp = ts };
            // Known metrics go by alias alone; a metric first seen after birth also carries its
            // name and datatype once so a consumer can learn the new alias.
            if (device.TryGetAlias(sample.Name, out var alias))
            {
                metric.Alias = alias;
            }
            else
            {
                metric.Name = sample.Name;
                metric.Alias = AssignAlias(device, sample.Name);
                metric.Datatype = SparkplugMetricMapping.DataTypeFor(sample.Type);
            }

            if (sample.IsNull)
            {
                metric.IsNull = true;
            }
            else
            {
                SparkplugMetricMapping.SetValue(metric, sample.Type, sample.Value);
            }

            // Absent samples are skipped above, so the cache keeps their last value for the next
            // rebirth.
            device.Cache(sample.Name, sample.Type, sample.IsNull ? null : sample.Value, sample.IsNull);
            payload.Metrics.Add(metric);
            changed++;
        }

        if (changed == 0)
        {
            return null;
        }

        // Seq is taken only when a message is really built, so a row with no present sample leaves
        // no gap in the sequence.
        payload.Seq = TakeSeq();
        return new SparkplugMessage($"spBv1.0/{_group}/DDATA/{_node}/{row.DeviceId}", payload.ToByteArray(), false);
    }

    private Payload.Types.Metric BdSeqMetric() => new()
    {
        Name = "bdSeq",
        Datatype = SparkplugDataType.Int64,
        LongValue = _bdSeq,
    };

    private ulong AssignAlias(DeviceState device, string name)
    {
        if (device.TryGetAlias(name, out var alias))
        {
            return alias;
        }

        // Example: with metrics A and B on one device and C on another, the aliases are 1, 2 and 3
        // in first-seen order.
        alias = _nextAlias++;
        device.SetAlias(name, alias);
        return alias;
    }

    private ulong TakeSeq()
    {
        var value = _seq;
        // Example: after 255 the next value is 0.
        _seq = (_seq + 1) % SeqWrap;
        return value;
    }

    private sealed class DeviceState
    {
        private readonly Dictionary<string, ulong> _aliases = new(StringComparer.Ordinal);
        private readonly List<string> _order = [];
        private readonly Dictionary<string, CachedMetric> _cache = new(StringComparer.Ordinal);

        public bool Born { get; set; }

        public IReadOnlyList<string> Order => _order;

        public void SetAlias(string name, ulong alias) => _aliases[name] = alias;

        public bool TryGetAlias(string name, out ulong alias) => _aliases.TryGetValue(name, out alias);

        public void Cache(string name, EgressColumnType type, object? value, bool isNull)
        {
            // The first caching of a name fixes its place in the order; later updates replace the
            // value without moving it.
            if (!_cache.ContainsKey(name))
            {
                _order.Add(name);
            }

            _cache[name] = new CachedMetric(type, value, isNull);
        }

        public CachedMetric Cached(string name) => _cache[name];

        /// <summary>
        /// Clears everything, including the born flag; alias numbering is reset by the caller.
        /// </summary>
        public void Invalidate()
        {
            Born = false;
            _aliases.Clear();
            _order.Clear();
            _cache.Clear();
        }
    }

    private readonly record struct CachedMetric(EgressColumnType Type, object? Value, bool IsNull);
}
