namespace Selravo.Bridge.Eclipse.SparkplugB;

using Org.Eclipse.Tahu.Protobuf;

/// <summary>
/// Recognises the Sparkplug B node commands that are addressed to a channel's NODE rather than to
/// one of its DEVICES. A host that publishes an NCMD with the rebirth metric set TRUE asks this
/// node to publish its BIRTH certificates again.
/// </summary>
internal static class SparkplugNodeCommand
{
    /// <summary>
    /// The NCMD metric name that requests a rebirth, with the space and the capital letters as
    /// shown.
    /// </summary>
    public const string RebirthMetric = "Node Control/Rebirth";

    /// <summary>
    /// Whether an NCMD payload asks this node to publish its birth certificates again. Only the
    /// first metric carrying the rebirth name is considered.
    /// </summary>
    public static bool IsRebirth(Payload payload)
    {
        foreach (Payload.Types.Metric metric in payload.Metrics)
        {
            // Ordinal comparison: "node control/rebirth" with different case is not recognised.
            if (!string.Equals(metric.Name, RebirthMetric, StringComparison.Ordinal))
            {
                continue;
            }

            // A metric that is present but not a TRUE Boolean — explicitly null, another value
            // type, or FALSE — is not a rebirth request.
            return metric.ValueCase == Payload.Types.Metric.ValueOneofCase.BooleanValue
                && metric.BooleanValue
                && !metric.IsNull;
        }

        // An NCMD with no rebirth metric, including an empty payload, is not a rebirth request.
        return false;
    }
}
