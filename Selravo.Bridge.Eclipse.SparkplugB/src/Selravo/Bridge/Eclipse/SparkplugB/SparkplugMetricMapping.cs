namespace Selravo.Bridge.Eclipse.SparkplugB;

using Org.Eclipse.Tahu.Protobuf;
using Selravo.Bridge.Abstractions;

/// <summary>
/// The mapping from egress columns to Sparkplug metrics.
/// </summary>
internal static class SparkplugMetricMapping
{
    /// <summary>
    /// The Sparkplug data type a column type maps to. A column type without an explicit mapping
    /// rides as a String.
    /// </summary>
    public static uint DataTypeFor(EgressColumnType type) => type switch
    {
        EgressColumnType.Double => 10,
        EgressColumnType.Long => 4,
        EgressColumnType.Float => 9,
        EgressColumnType.Int => 3,
        EgressColumnType.Bool => 11,
        EgressColumnType.String => 12,
        EgressColumnType.DateTime => 13,
        _ => 12,
    };

    /// <summary>
    /// Sets the Sparkplug metric value for a column value, converting to the declared type. A null
    /// value becomes a null metric; a non-finite float/double likewise becomes null, since a NaN
    /// carries no reading.
    /// </summary>
    public static void SetValue(Payload.Types.Metric metric, EgressColumnType type, object? value)
    {
        if (value is null)
        {
            metric.IsNull = true;
            return;
        }

        switch (type)
        {
            case EgressColumnType.Double:
                {
                    double d = Convert.ToDouble(value);
                    if (double.IsNaN(d) || double.IsInfinity(d))
                    {
                        metric.IsNull = true;
                        break;
                    }

                    metric.DoubleValue = d;
                    break;
                }

            case EgressColumnType.Float:
                {
                    float f = Convert.ToSingle(value);
                    if (float.IsNaN(f) || float.IsInfinity(f))
                    {
                        metric.IsNull = true;
                        break;
                    }

                    metric.FloatValue = f;
                    break;
                }

            case EgressColumnType.Long:
                // Sparkplug carries integers in unsigned fields; the unchecked cast keeps the
                // two's-complement bits, so -1 goes out as 18446744073709551615.
                metric.LongValue = unchecked((ulong)Convert.ToInt64(value));
                break;

            case EgressColumnType.Int:
                // Same bit-preserving cast for 32-bit values: -1 becomes 4294967295.
                metric.IntValue = unchecked((uint)Convert.ToInt32(value));
                break;

            case EgressColumnType.Bool:
                metric.BooleanValue = Convert.ToBoolean(value);
                break;

            case EgressColumnType.String:
                metric.StringValue = Convert.ToString(value) ?? string.Empty;
                break;

            case EgressColumnType.DateTime:
                // DateTime columns travel as epoch milliseconds in the long field, matching the
                // DateTime data type code above.
                metric.LongValue = ToUnixMilliseconds(Convert.ToDateTime(value));
                break;

            default:
                metric.StringValue = Convert.ToString(value) ?? string.Empty;
                break;
        }
    }

    /// <summary>Converts a UTC instant to Unix epoch milliseconds.</summary>
    public static ulong ToUnixMilliseconds(DateTime utc)
    {
        double ms = (utc.ToUniversalTime() - UnixEpoch).TotalMilliseconds;
        // Instants before 1970 clamp to 0, since the unsigned result cannot hold a negative
        // offset.
        return ms > 0 ? (ulong)ms : 0UL;
    }

    /// <summary>
    /// Projects an egress column's property URI to the metric name that rides on the Sparkplug
    /// wire: the text after the URI's last ':' (the whole URI when it has none, or when it ends in
    /// ':'), with any '.' rendered as '/'. A null or empty URI is returned unchanged.
    /// </summary>
    public static string MetricName(string propertyUri)
    {
        if (string.IsNullOrEmpty(propertyUri))
        {
            return propertyUri;
        }
        var lastColon = propertyUri.LastIndexOf(':');
        // A trailing ':' keeps the whole URI, for example "urn:a.b:" stays "urn:a.b:" before dots
        // become slashes; "urn:x:temp.max" gives "temp/max".
        string rule = lastColon >= 0 && lastColon < propertyUri.Length - 1
            ? propertyUri.Substring(lastColon + 1)
            : propertyUri;
        return rule.Replace('.', '/');
    }

    private static readonly DateTime UnixEpoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
}
