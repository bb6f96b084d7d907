using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.MQTT;

/// <summary>Converts MQTT settings subscription options into bridge-engine <see cref="EgressSubscription"/> values.</summary>
internal static class MqttEgressSubscriptionConverter
{
    /// <summary>
    /// Converts a single <see cref="MqttEgressSubscriptionOptions"/> to an <see cref="EgressSubscription"/>.
    /// Returns false when <see cref="MqttEgressSubscriptionOptions.Mode"/> is null.
    /// </summary>
    public static bool TryToEgressSubscription(
        string name,
        MqttEgressSubscriptionOptions o,
        out EgressSubscription? subscription)
    {
        // The out value must be assigned on every path; it stays null when this returns false.
        subscription = null;
        if (o.Mode is not SubscriptionMode mode)
        {
            return false;
        }

        subscription = new EgressSubscription(
            o.Branch,
            o.Domain,
            mode,
            o.TypeUri,
            o.InstanceUri,
            o.PropertyUri,
            o.EmitFullRow,
            o.IncludeWatermarks)
        {
            Name = name,
            EnumValues = o.EnumValues,
            DestinationTemplates = NonBlank(o.Topic),
        };
        // Only Mode is checked. Blank Branch, Domain or URIs pass through unchanged.
        return true;
    }

    /// <summary>
    /// A blank Topic yields an empty array, so the subscription has no destination; this is the
    /// case the validator warns about.
    /// </summary>
    private static string[] NonBlank(params string[] templates) =>
        templates.Where(t => !string.IsNullOrWhiteSpace(t)).ToArray();
}
