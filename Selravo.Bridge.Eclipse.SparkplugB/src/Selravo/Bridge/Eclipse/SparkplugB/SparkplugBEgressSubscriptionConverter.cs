using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Eclipse.SparkplugB;

internal static class SparkplugBEgressSubscriptionConverter
{
    /// <summary>
    /// Converts one configured subscription to the bridge's <see cref="EgressSubscription"/>; false when it has
    /// no Mode (the out value then stays null).
    /// </summary>
    public static bool TryToEgressSubscription(string name, SparkplugBEgressSubscriptionOptions o, out EgressSubscription? subscription)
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
            DestinationTemplates = [EffectiveDeviceId(o.DeviceId, mode)],
        };
        return true;
    }

    /// <summary>
    /// The Device ID template a subscription publishes under: the configured one, or by default the instance's
    /// name (a type description has no instance, so its type's name).
    /// </summary>
    public static string EffectiveDeviceId(string? deviceId, SubscriptionMode mode)
        => !string.IsNullOrWhiteSpace(deviceId) ? deviceId
            : mode == SubscriptionMode.TypeDescription ? "[type.name]" : "[instance.name]";
}
