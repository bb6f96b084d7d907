/*
 * Holds one subscription's settings as bound from configuration, with Display attributes that
 * order and label each field in the settings UI and put Device ID in its own Publish group.
 * SparkplugBEgressSubscriptionConverter turns an instance into an EgressSubscription: it returns
 * false when Mode is null, and otherwise uses DeviceId, or a default chosen by mode, as the
 * subscription's only destination template.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Bridge.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.Eclipse.SparkplugB;

/// <summary>One Atlas value-hub subscription and the Sparkplug Device its rows are published as.</summary>
public sealed class SparkplugBEgressSubscriptionOptions
{
    [Display(Name = "Branch", Order = 1, Description = "Atlas branch to subscribe to.", Prompt = "e.g. main")]
    public string Branch { get; set; } = string.Empty;

    [Display(Name = "Domain", Order = 2, Description = "Atlas domain to subscribe to.", Prompt = "e.g. default")]
    public string Domain { get; set; } = string.Empty;

    /// <summary>
    /// Nullable so an unset mode can be told apart from any enum member; the converter skips a
    /// subscription whose Mode is null, and Required marks that case as invalid in validation.
    /// </summary>
    [Display(Name = "Mode", Order = 3,
        Description = "Subscription granularity: Type, TypeProperty, Instance, or InstanceProperty for a " +
                      "values subscription; TypeDescription publishes the type's description as a string metric.")]
    [Required]
    public SubscriptionMode? Mode { get; set; }

    [Display(Name = "Type URI", Order = 4, Description = "Compound-type URI. Used by the Type, TypeProperty and TypeDescription modes.", Prompt = "e.g. urn:demo:Filler")]
    public string? TypeUri { get; set; }

    [Display(Name = "Instance URI", Order = 5, Description = "Instance URI. Used by the Instance and InstanceProperty modes.", Prompt = "e.g. urn:demo:F-101")]
    public string? InstanceUri { get; set; }

    [Display(Name = "Property URI", Order = 6, Description = "Property URI. Used by the TypeProperty and InstanceProperty modes.", Prompt = "e.g. urn:demo:targetTemperature")]
    public string? PropertyUri { get; set; }

    /// <summary>
    /// True both in the initializer and in DefaultValue, so a subscription bound without this key
    /// and the default the attribute advertises agree.
    /// </summary>
    [Display(Name = "Emit full row", Order = 7, Description = "Emit every property on each change (true) or only changed columns (false).")]
    [DefaultValue(true)]
    public bool EmitFullRow { get; set; } = true;

    [Display(Name = "Include watermarks", Order = 8, Description = "Include the per-row watermark. Expert flag: also delivers value-less watermark/heartbeat rows.")]
    public bool IncludeWatermarks { get; set; }

    [Display(Name = "Enum values", Order = 9, Description = "What an enumeration-typed property's value is written as: the key Atlas stores (default), the member's name, or its label.")]
    public EgressEnumValues EnumValues { get; set; }

    /// <summary>
    /// When this is null or whitespace, EffectiveDeviceId falls back to the template [type.name] in
    /// TypeDescription mode and [instance.name] in every other mode; a non-blank value is passed
    /// through unchanged, tokens included.
    /// </summary>
    [Group("Publish", Order = 1, Label = "Publish")]
    [Display(GroupName = "Publish", Name = "Device ID", Order = 1,
        Description = "Sparkplug Device the rows are published as. Tokens: [subscription.branch], [subscription.domain], " +
                      "[subscription.name], [instance.uri], [instance.name], [type.uri], [type.name], [property.uri], " +
                      "[property.name]. Blank uses [instance.name], or [type.name] for a type description.",
        Prompt = "[instance.name]")]
    public string? DeviceId { get; set; }
}
