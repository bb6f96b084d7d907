using System.Linq;
using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Microsoft.EventHubs;

/// <summary>
/// Converts an operator-authored <see cref="EventHubsEgressSubscriptionOptions"/> into the
/// <see cref="EgressSubscription"/> the shared egress pipeline dispatches to
/// <see cref="EventHubsEgressInstance.DeliverAsync"/>.
/// </summary>
internal static class EventHubsEgressSubscriptionConverter
{
    public static bool TryToEgressSubscription(string name, EventHubsEgressSubscriptionOptions o, out EgressSubscription? subscription)
    {
        subscription = null;

        // A subscription with no Mode is rejected, and the out value stays null.
        if (o.Mode is not { } mode)
        {
            return false;
        }

        // DestinationTemplates is built by position, event hub first and then partition key, so a
        // blank event hub moves the partition key into the first slot.
        subscription = new EgressSubscription(o.Branch, o.Domain, mode, o.TypeUri, o.InstanceUri, o.PropertyUri, o.EmitFullRow, o.IncludeWatermarks)
        {
            Name         = name,
            EnumValues   = o.EnumValues,
            // The destinations are the event hub name and the partition key.
            DestinationTemplates = NonBlank(o.EventHubName, o.PartitionKey),
        };
        return true;
    }

    /// <summary>
    /// Drops the blank templates before <see cref="EgressSubscription"/> ever sees them.
    /// </summary>
    private static string[] NonBlank(params string[] templates) =>
        templates.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t).ToArray();
}
