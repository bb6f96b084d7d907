namespace Selravo.Bridge.Abstractions;

/// <summary>
/// The axes a (type, instances, leaf-paths) selection is partitioned along, in canonical
/// order for the CSV/JSON formats. Selravo.Bridge.Abstractions owns the enumeration because
/// egress consumers (JsonTestStringify and DataBridge tracker registration) classify rows by
/// axis; endpoint plugins re-export it via global using so their wire records keep the
/// bare-name spelling.
/// </summary>
public enum SubscriptionMode
{
    /// <summary>Per-property subscription with no instance scope ("*"); type uri required.</summary>
    InstanceProperty,

    /// <summary>Instance subscription with a wildcard path list; type uri required.</summary>
    Instance,

    /// <summary>Per-property subscription against a concrete member of the instance; instance opt.</summary>
    TypeProperty,

    /// <summary>Type subscription with a wildcard path list; workspace-specific label/payload coupling.</summary>
    Type,

    /// <summary>
    /// Schema-change tracking: one type's description replay plus the journal's links to it.
    /// Instance scope never applies and the path list must carry nothing but the "*"
    /// sentinel. A type URI is required and must resolve through the egress type registry
    /// ("undeclareable target" when it does not); several Type-mode subscriptions for the
    /// same type collapse to a single stream at the broker.
    /// </summary>
    TypeDescription,
}
