using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Eclipse.SparkplugB;

/// <summary>
/// One device's row of the Sparkplug B bridge: the device id, the event time and its metric samples.
/// </summary>
internal sealed record SparkplugDeviceRow(
    string DeviceId, DateTime TimestampUtc, IReadOnlyList<SparkplugMetricSample> Metrics);

/// <summary>
/// A source sample bound for a configured metric.
/// <c>IsPresent</c> false = the field is absent from this row (a genuine gap); <c>IsNull</c> = SQL NULL
/// (an in-stream null).
/// </summary>
internal readonly record struct SparkplugMetricSample(
    string Name, EgressColumnType Type, bool IsPresent, bool IsNull, object? Value);

/// <summary>One Sparkplug payload → one MQTT message.</summary>
internal readonly record struct SparkplugMessage(string Topic, byte[] Payload, bool Retain);
