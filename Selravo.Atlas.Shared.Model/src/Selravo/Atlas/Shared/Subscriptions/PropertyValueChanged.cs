/*
 * Property change event that carries the component's new value at a timestamp.
 */
namespace Selravo.Atlas.Shared.Subscriptions;

/// <summary>
/// Value is typed as object, so consumers cast it back themselves.
/// </summary>
public sealed record PropertyValueChanged(int EntityId, int ComponentId, long Timestamp, object Value)
    : PropertyChangeEvent(EntityId, ComponentId, Timestamp);
