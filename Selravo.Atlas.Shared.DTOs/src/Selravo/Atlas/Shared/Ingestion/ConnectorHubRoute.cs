namespace Selravo.Atlas.Shared.Ingestion;

/// <summary>
/// Route constant for the connector hub.
/// </summary>
public static class ConnectorHubRoute
{
    /// <summary>Mount point of the connector hub.</summary>
    public const string Path = "/hubs/connector";
}

/// <summary>
/// Method names used on the connector hub.
/// </summary>
public static class ConnectorMethods
{
    /// <summary>First message after connecting; used to establish compatibility.</summary>
    public const string Handshake = "Handshake";

    /// <summary>Incremental pull of value rows after given watermarks.</summary>
    public const string GetRange = "GetRange";

    /// <summary>Adds or replaces a subscription set under a subscription id.</summary>
    public const string Subscribe = "Subscribe";

    /// <summary>Removes a subscription set by id.</summary>
    public const string Unsubscribe = "Unsubscribe";

    /// <summary>Push of value rows for a subscription.</summary>
    public const string PushSubscriptionRows = "PushSubscriptionRows";

    /// <summary>Push of a subscription status.</summary>
    public const string PushSubscriptionStatus = "PushSubscriptionStatus";

    /// <summary>Push of a subscription watermark advance.</summary>
    public const string PushSubscriptionWatermark = "PushSubscriptionWatermark";
}
