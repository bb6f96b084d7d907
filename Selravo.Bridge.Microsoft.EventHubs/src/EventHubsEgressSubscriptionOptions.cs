using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Bridge.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.Microsoft.EventHubs;

/// <summary>
/// Configuration for one Event Hubs egress subscription - which Atlas value-hub branch it
/// listens on, at what granularity, and where the decoded rows are sent.
/// </summary>
/// <remarks>
/// The defaults here (<see cref="PartitionKey"/>, <see cref="EmitFullRow"/>) are spelled out
/// because they define the consumer-facing payload shape.
/// </remarks>
public sealed class EventHubsEgressSubscriptionOptions
{
    /// <summary>Atlas branch the subscription reads.</summary>
    [Display(Name = "Branch", Order = 1,
        Description = "Atlas branch to subscribe to.",
        Prompt = "e.g. main")]
    public string Branch { get; set; } = string.Empty;

    /// <summary>Atlas domain the subscription reads.</summary>
    [Display(Name = "Domain", Order = 2,
        Description = "Atlas domain to subscribe to.",
        Prompt = "e.g. default")]
    public string Domain { get; set; } = string.Empty;

    /// <summary>
    /// Mode of this subscription's decoded stream - required. Type, TypeProperty, Instance and
    /// InstanceProperty select Atlas <em>values</em> (one event per decoded row); TypeDescription
    /// streams the compiled description of the type named by <see cref="TypeUri"/> instead.
    /// </summary>
    [Display(Name = "Mode", Order = 3,
        Description = "Subscription granularity: Type, TypeProperty, Instance, or InstanceProperty for a " +
                      "values subscription; TypeDescription streams the type's compiled description " +
                      "instead of values (TypeUri only).")]
    [Required]
    public SubscriptionMode? Mode { get; set; }

    /// <summary>
    /// Compound-type URI - used by the Type, TypeProperty and TypeDescription modes; for
    /// TypeDescription it may name an enumeration type instead.
    /// </summary>
    [Display(Name = "Type URI", Order = 4,
        Description = "Compound-type URI. Used by the Type, TypeProperty and TypeDescription modes; for " +
                      "TypeDescription it may also name an enumeration type.",
        Prompt = "e.g. urn:demo:Filler")]
    public string? TypeUri { get; set; }

    /// <summary>Instance URI - used by the Instance and InstanceProperty modes.</summary>
    [Display(Name = "Instance URI", Order = 5,
        Description = "Instance URI. Used by the Instance and InstanceProperty modes.",
        Prompt = "e.g. urn:demo:F-101")]
    public string? InstanceUri { get; set; }

    /// <summary>Property URI - used by the TypeProperty and InstanceProperty modes.</summary>
    [Display(Name = "Property URI", Order = 6,
        Description = "Property URI. Used by the TypeProperty and InstanceProperty modes.",
        Prompt = "e.g. urn:demo:targetTemperature")]
    public string? PropertyUri { get; set; }

    /// <summary>
    /// Emit every property on each changed row (true) or only the columns that changed (false).
    /// </summary>
    [Display(Name = "Emit full row", Order = 7,
        Description = "Emit every property on each change (true) or only changed columns (false). " +
                      "Full row is the safer egress default.")]
    [DefaultValue(true)]
    public bool EmitFullRow { get; set; } = true;

    /// <summary>
    /// Include the watermark in the payload. Expert flag: also delivers value-less
    /// watermark/heartbeat rows.
    /// </summary>
    [Display(Name = "Include watermarks", Order = 8,
        Description = "Include the per-row watermark in the payload. Expert flag: also delivers value-less " +
                      "watermark/heartbeat rows.")]
    public bool IncludeWatermarks { get; set; }

    /// <summary>
    /// What an enumeration-typed property's value is written as - the raw key Atlas stores
    /// (default), the member's name, or its label.
    /// </summary>
    [Display(Name = "Enum values", Order = 9,
        Description = "What an enumeration-typed property's value is written as: the key Atlas stores " +
                      "(default), the member's name, or its label.")]
    public EgressEnumValues EnumValues { get; set; }

    /// <summary>
    /// Per-event Event Hubs partition-key template. Defaults to per-instance ordering; blank
    /// round-robins.
    /// </summary>
    [Display(GroupName = "Send", Name = "Partition key", Order = 2,
        Description = "Partition-key template. [instance.@uri] (the default) keeps each instance's events " +
                      "ordered on one partition. Blank round-robins for throughput and gives up ordering. " +
                      "For a type description subscription the instance token resolves empty and the event " +
                      "is unkeyed; use [type.uri] to key by type. " +
                      "Also resolved from the Atlas model: [instance.label], [instance.<property>] (a compound " +
                      "property needs its leaf, e.g. [instance.serialNumber.Value]), [type.label] and " +
                      "[property.label]. [instance.@name] always means the builtin.",
        Prompt = "[instance.@uri]")]
    [DefaultValue("[instance.@uri]")]
    public string? PartitionKey { get; set; } = "[instance.@uri]";

    /// <summary>
    /// Event hub this subscription sends to. Optional templated override, e.g.
    /// <c>[subscription.domain]</c> or <c>[subscription.branch]</c>. Blank uses the instance's
    /// default hub.
    /// </summary>
    [Group("Send", Order = 1, Label = "Send")]
    [Display(GroupName = "Send", Name = "Event hub", Order = 1,
        Description = "Event hub to send to. Tokens: [subscription.branch], [subscription.domain], " +
                      "[subscription.name], [instance.uri], [instance.name], [type.uri], [type.name], [property.uri], " +
                      "[property.name]. " +
                      "Also resolved from the Atlas model: [instance.label], [instance.<property>] (a compound " +
                      "property needs its leaf, e.g. [instance.serialNumber.Value]), [type.label] and " +
                      "[property.label]. [instance.@name] always means the builtin." +
                      " Blank uses the instance default.",
        Prompt = "e.g. selravo-values")]
    public string? EventHubName { get; set; }
}
