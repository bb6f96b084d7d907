using Selravo.Bridge.Abstractions;

namespace Selravo.Bridge.MQTT;

/// <summary>
/// Properties-window validation for an MQTT egress subscription: reports problems a user would otherwise
/// only discover at runtime — an empty topic the host silently drops, a topic the broker would reject,
/// or a subscription mode paired with the wrong address shape.
/// </summary>
internal static class MqttEgressValidator
{
    /// <summary>
    /// Reports each configuration issue <paramref name="s"/> has, or none when it is complete and consistent.
    /// Each warning is prefixed with the subscription's one-line identity, which includes
    /// <paramref name="subscriptionName"/> when supplied.
    /// </summary>
    public static IReadOnlyList<string> Validate(MqttEgressSubscriptionOptions s, string? subscriptionName = null)
    {
        var warnings = new List<string>();
        var where = Describe(s, subscriptionName);

        if (string.IsNullOrWhiteSpace(s.Topic))
        {
            warnings.Add($"{where}: Topic is empty; nothing will be published for this subscription.");
            // Early return: with no topic, the mode/URI and token checks are skipped, so this is
            // the only warning even if the URIs are also wrong.
            return warnings;
        }

        // MQTT publish topics cannot contain wildcards, so flag one a user typed instead of leaning
        // on the broker to reject each message at publish time.
        if (s.Topic.Contains('+') || s.Topic.Contains('#'))
        {
            // Flags either character anywhere in the topic, for example "plant/#" or "a+b".
            warnings.Add($"{where}: Topic '{s.Topic}' contains an MQTT wildcard ('+' or '#'); publish topics cannot contain wildcards and the broker will reject the message.");
        }

        // Instance-grained subscriptions emit one message per instance, so a topic with NO [instance.*] token
        // would funnel every instance into the same topic (a retained publish then keeps only the last one's
        // value). Likely an oversight — warn, don't fail.
        if (EgressDestinationTemplate.EmitsMultipleInstances(s.Mode) &&
            !EgressDestinationTemplate.ContainsInstanceToken(s.Topic))
        {
            warnings.Add(
                $"{where}: a {s.Mode} subscription emits multiple instances, but the topic has no " +
                "[instance.*] token — every instance will publish to the same topic" +
                (s.Retain ? " and (Retain=true) overwrite each other's retained message." : "."));
        }

        // The mode must be paired with the URIs it addresses.
        warnings.AddRange(EgressSubscriptionValidation.ValidateModeUris(s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, where));

        // Token syntax: an unclosed/empty `[...]` or a stray `]` would be published literally in the topic.
        foreach (var error in EgressDestinationTemplate.Validate(s.Topic))
        {
            // Each token error becomes a separate warning carrying the same identity prefix.
            warnings.Add($"{where}: {error}");
        }

        // Instance tokens the subscription mode cannot fill in.
        var instanceTokenError = EgressDestinationTemplate.InstanceTokenError(s.Mode, s.Topic);
        // Null means the mode can fill every instance token in the topic.
        if (instanceTokenError is not null)
        {
            warnings.Add($"{where}: {instanceTokenError}");
        }

        // Never null; an empty list means no issues were found.
        return warnings;
    }

    /// <summary>A subscription's one-line identity.</summary>
    private static string Describe(MqttEgressSubscriptionOptions s, string? subscriptionName) =>
        EgressSubscriptionValidation.Describe(s.Mode, s.TypeUri, s.InstanceUri, s.PropertyUri, subscriptionName);
}
