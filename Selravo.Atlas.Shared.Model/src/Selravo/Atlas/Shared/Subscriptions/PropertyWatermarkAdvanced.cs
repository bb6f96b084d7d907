namespace Selravo.Atlas.Shared.Subscriptions;

/// <summary>
/// Signals that the property's watermark has advanced to <see cref="PropertyChangeEvent.Timestamp"/>
/// without a value event — meaning consumers may treat the property as
/// definitively absent (no value) for any region state at <c>T' &lt;= Timestamp</c>.
/// </summary>
public sealed record PropertyWatermarkAdvanced(int EntityId, int ComponentId, long Timestamp)
    : PropertyChangeEvent(EntityId, ComponentId, Timestamp);
