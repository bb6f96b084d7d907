namespace Selravo.Bridge.Abstractions;

/// <summary>
/// The operator-authored subscription that conceived an egress event.
/// </summary>
public sealed record EgressSubscription(
    /// <summary>Bridge instance the subscription belongs to.</summary>
    string Branch,
    /// <summary>Atlas channel the subscription draws from.</summary>
    string Domain,
    /// <summary>Value-set selection granularity.</summary>
    SubscriptionMode Mode,
    /// <summary>Resolved Atlas type URI the mode selects, if any.</summary>
    string TypeUri,
    /// <summary>Resolved Atlas instance URI the mode selects, if any.</summary>
    string InstanceUri,
    /// <summary>Resolved Atlas property URI the mode selects, if any.</summary>
    string PropertyUri,
    /// <summary>Emit every Atlas value mapped by the subscription, including the mode's identifier.</summary>
    bool EmitFullRow,
    /// <summary>Emit Selravo source freshness and coverage metadata.</summary>
    bool IncludeWatermarks)
{
    /// <summary>Operator-authored display name; empty when unnamed.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Ordered egress-destination templates for value-set placeholders. Snapshot only.</summary>
    public IReadOnlyList<string> DestinationTemplates { get; init; } = [];

    /// <summary>Already-sanitised enum label identifiers. Snapshot only.</summary>
    public EgressEnumValues EnumValues { get; init; }

    /// <summary>Stable `branch|domain|mode|typeUri|instanceUri|propertyUri` identity key.</summary>
    public string Key => $"{Branch}|{Domain}|{Mode}|{TypeUri}|{InstanceUri}|{PropertyUri}";
}
