/*
 * Contract for publishing property change events and subscribing to them, with diagnostics and
 * watermark resets addressed per entity and component pair.
 */
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Shared.Subscriptions;

public interface IPropertyChangeBus
{
    void Publish(PropertyChangeEvent evt);

    /// <summary>
    /// Returns an async-disposable subscription whose Reader yields the events.
    /// </summary>
    IPropertyChangeSubscription Subscribe(
        int componentId,
        int? entityIdFilter = null,
        SubscriberMode mode = SubscriberMode.Unbounded);

    PropertyChangeDiagnostics? GetDiagnostics(int entityId, int componentId);

    IEnumerable<PropertyChangeDiagnostics> GetAllDiagnostics();

    void ResetWatermark(int entityId, int componentId);
}

public enum SubscriberMode
{
    Unbounded = 0,
    BoundedDropOldest = 1
}
