/*
 * Holds one Snowpipe subscription's settings as bound from configuration, ordered and labelled for
 * the settings UI with Channel in its own Append group. SnowpipeEgressSubscriptionConverter turns
 * it into an EgressSubscription whose only destination template is Channel.
 * SnowpipeEgressValidator warns about a blank channel or a template it rejects, and
 * SnowpipeEgressWriter keeps Channel per subscription key so it can resolve each row's target
 * channel.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Bridge.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

/// <summary>One Atlas value-hub subscription and the Snowpipe channel its rows are appended to.</summary>
public sealed class SnowpipeEgressSubscriptionOptions
{
    [Display(Name = "Branch", Order = 1, Description = "Atlas branch to subscribe to.", Prompt = "e.g. main")]
    public string Branch { get; set; } = string.Empty;

    [Display(Name = "Domain", Order = 2, Description = "Atlas domain to subscribe to.", Prompt = "e.g. default")]
    public string Domain { get; set; } = string.Empty;

    /// <summary>
    /// Nullable so an unset mode can be told apart from any enum member; the converter, and with it
    /// the writer's Config, skips a subscription whose Mode is null.
    /// </summary>
    [Display(Name = "Mode", Order = 3,
        Description = "Subscription granularity: Type, TypeProperty, Instance, or InstanceProperty for a " +
                      "values subscription; TypeDescription streams the type's compiled description " +
                      "instead of values (TypeUri only).")]
    [Required]
    public SubscriptionMode? Mode { get; set; }

    [Display(Name = "Type URI", Order = 4, Description = "Compound-type URI. Used by the Type, TypeProperty and TypeDescription modes.", Prompt = "e.g. urn:demo:Filler")]
    public string? TypeUri { get; set; }

    [Display(Name = "Instance URI", Order = 5, Description = "Instance URI. Used by the Instance and InstanceProperty modes.", Prompt = "e.g. urn:demo:F-101")]
    public string? InstanceUri { get; set; }

    [Display(Name = "Property URI", Order = 6, Description = "Property URI. Used by the TypeProperty and InstanceProperty modes.", Prompt = "e.g. urn:demo:targetTemperature")]
    public string? PropertyUri { get; set; }

    /// <summary>
    /// True both in the initializer and in DefaultValue, so an omitted key and the advertised
    /// default agree.
    /// </summary>
    [Display(Name = "Emit full row", Order = 7, Description = "Emit every property on each change (true) or only changed columns (false).")]
    [DefaultValue(true)]
    public bool EmitFullRow { get; set; } = true;

    [Display(Name = "Include watermarks", Order = 8, Description = "Include the per-row watermark in the payload. Expert flag: also delivers value-less watermark/heartbeat rows.")]
    public bool IncludeWatermarks { get; set; }

    [Display(Name = "Enum values", Order = 9, Description = "What an enumeration-typed property's value is written as: the key Atlas stores (default), the member's name, or its label.")]
    public EgressEnumValues EnumValues { get; set; }

    /// <summary>
    /// Unlike the Sparkplug Device ID, a blank channel gets no fallback. The converter then sets no
    /// destination templates, and the validator stops at a single "Channel is empty" warning. A
    /// non-blank value keeps its tokens, which the writer resolves per row under the
    /// SnowpipeChannel segment rules.
    /// </summary>
    [Group("Append", Order = 1, Label = "Append")]
    [Display(GroupName = "Append", Name = "Channel", Order = 1,
        Description = "Snowpipe channel the rows are appended to. Tokens: [subscription.branch], [subscription.domain], " +
                      "[subscription.name], [instance.uri], [instance.name], [type.uri], [type.name], [property.uri], " +
                      "[property.name]. Also resolved from the Atlas model: [instance.label], [instance.<property>], " +
                      "[type.label] and [property.label].",
        Prompt = "[subscription.name]")]
    [DefaultValue("[subscription.name]")]
    [Required]
    public string Channel { get; set; } = "[subscription.name]";
}
