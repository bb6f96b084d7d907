using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Display labels for connector subscriptions. The reader knows
/// what a subscription is for (property set, anchor); the session stream
/// needs to attribute that to the owning data connector — the DC sees only
/// opaque binding paths. Whoever formats session events looks
/// subscription ids up here to render
/// <c>connector Selravo.Core.PI.Connector.Eds (9000 / Eds): value subscription opened</c>.
/// Ids not in the store are rendered raw.
/// </summary>
public interface IConnectorSubscriptionLabels
{
    /// <summary>
    /// Replaces any label already stored for the id.
    /// </summary>
    void Set(Guid id, string label);

    /// <summary>
    /// Bulk label for a batch of subscription requests, one label per
    /// request.
    /// </summary>
    void SetMany(IReadOnlyList<SubscriptionRequest> requests);

    /// <summary>
    /// Removes the label for the id; that id is then rendered raw.
    /// </summary>
    void Remove(Guid id);

    /// <summary>
    /// Batch form of Remove for a set of closed subscriptions.
    /// </summary>
    void RemoveMany(IReadOnlyList<Guid> ids);

    /// <summary>
    /// Wraps the id for logging so it renders with its label, or raw when none is stored.
    /// </summary>
    LoggableSubscriptionId Loggable(Guid id);
}
