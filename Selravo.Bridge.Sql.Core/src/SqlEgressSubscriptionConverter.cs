using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.Sql.Core;

/// <summary>
/// Converts a provider's port-type <see cref="SqlEgressSubscriptionOptions"/> into the runtime's
/// <see cref="EgressSubscription"/>. Static only.
/// </summary>
public static class SqlEgressSubscriptionConverter
{
    /// <summary>
    /// Builds the runtime subscription, naming it <paramref name="name"/> - the subscription's key in
    /// the configuration.
    /// </summary>
    /// <param name="name">The subscription's name.</param>
    /// <param name="o">The subscription's configured options.</param>
    /// <param name="subscription">The converted subscription, or <see langword="null"/> on failure.</param>
    /// <returns>
    /// <see langword="false"/> when this subscription has no <see cref="SqlEgressSubscriptionOptions.Mode"/>
    /// set - the caller logs which one.
    /// </returns>
    public static bool TryToEgressSubscription(string name, SqlEgressSubscriptionOptions o, out EgressSubscription? subscription)
    {
        // Set first so the out value is null on every false return.
        subscription = null;
        // Mode is nullable even though marked Required; a missing value is a skip, not an
        // exception.
        if (o.Mode is not { } mode)
        {
            return false;
        }

        // The configuration key becomes the runtime Name, so renaming a key renames the
        // subscription.
        subscription = new EgressSubscription(o.Branch, o.Domain, mode, o.TypeUri, o.InstanceUri, o.PropertyUri,
            o.EmitFullRow, o.IncludeWatermarks)
        {
            Name = name,
            EnumValues = o.EnumValues,
        };

        return true;
    }
}
