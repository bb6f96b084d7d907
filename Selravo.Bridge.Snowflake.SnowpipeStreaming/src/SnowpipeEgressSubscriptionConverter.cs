using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

internal static class SnowpipeEgressSubscriptionConverter
{
    /// <summary>
    /// Converts one configured subscription to the bridge's <see cref="EgressSubscription"/>; false when it has
    /// no Mode (the out value then stays null).
    /// </summary>
    public static bool TryToEgressSubscription(string name, SnowpipeEgressSubscriptionOptions o, out EgressSubscription? subscription)
    {
        subscription = null;
        if (o.Mode is not { } mode)
        {
            return false;
        }

        subscription = new EgressSubscription(o.Branch, o.Domain, mode, o.TypeUri, o.InstanceUri, o.PropertyUri, o.EmitFullRow, o.IncludeWatermarks)
        {
            Name = name,
            EnumValues = o.EnumValues,
            DestinationTemplates = string.IsNullOrWhiteSpace(o.Channel) ? [] : [o.Channel],
        };
        return true;
    }
}
