namespace Selravo.Bridge;

/// <summary>
/// One upstream connection's state. Deliberately free of any Selravo type so it serialises the same
/// from any source.
/// </summary>
public sealed record ConnectionStatus(
    string Branch,
    string Domain,
    int SubscriptionCount,
    string State,
    /// <summary>
    /// Value rows held on the upstream behind the subscriber's committed sequence because the upstream's
    /// bounded retention has evicted the durable tail. Zero for a connection that has committed
    /// everything it has seen.
    /// </summary>
    int HeldRows = 0);
