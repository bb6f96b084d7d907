using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Apache.Kafka;

/// <summary>
/// Project a <see cref="KafkaEgressSubscriptionOptions"/> onto the
/// CLR-neutral <see cref="EgressSubscription"/> the writer routes on.
/// </summary>
internal static class KafkaEgressSubscriptionConverter
{
    /// <summary>
    /// Project one configured entry onto the routing key. <paramref name="name"/> is the dictionary
    /// key and carries through into the portal and diagnostics.
    /// </summary>
    public static bool TryToEgressSubscription(
        string                        name,
        KafkaEgressSubscriptionOptions         o,
        out EgressSubscription        subscription)
    {
        // Set before the early return so the out parameter is always assigned, even when the entry
        // is rejected.
        subscription = null;
        // An entry with no Mode cannot be routed. It is skipped here, and Config.From leaves it
        // out of the routing map.
        if (o.Mode is not { } mode)
        {
            return false;
        }
        SubscriptionMode     m = mode;
        subscription = new EgressSubscription(
            o.Branch, o.Domain, m,
            o.TypeUri, o.InstanceUri, o.PropertyUri,
            o.EmitFullRow, o.IncludeWatermarks)
        {
            Name                 = name,
            EnumValues           = o.EnumValues,
            DestinationTemplates = NonBlank(o.Topic, o.MessageKey),
        };
        return true;
    }

    /// <summary>
    /// Blank templates are dropped, so a subscription with no key yields a single topic template
    /// rather than a topic plus an empty string.
    /// </summary>
    private static string[] NonBlank(params string[] templates) =>
        templates.Where(t => !string.IsNullOrWhiteSpace(t)).ToArray();
}
