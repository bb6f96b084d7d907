/*
 * Describes one named entry of MqttEgressOptions.Subscriptions: which Atlas values to watch, how
 * to shape them, and where and how to publish them. MqttEgressSubscriptionConverter copies the
 * address fields, EmitFullRow, IncludeWatermarks, EnumValues and a non-blank Topic into an
 * EgressSubscription. MqttEgressValidator checks the same fields and reports warnings. Qos and
 * Retain are not part of that conversion; the validator reads Retain only to extend its
 * shared-topic warning. A whitespace-only Topic produces no destination template, and the
 * validator warns that nothing will be published.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Bridge.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.MQTT;

/// <summary>Per-subscription options for a MQTT publish target.</summary>
public sealed class MqttEgressSubscriptionOptions
{
    /// <summary>
    /// This value is passed through unchanged as the EgressSubscription branch, and an empty value
    /// is not checked here.
    /// </summary>
    [Display(Name = "Branch", Order = 1, Description = "Atlas branch to subscribe to.", Prompt = "e.g. main")]
    public string Branch { get; set; } = string.Empty;

    /// <summary>
    /// This value is passed through unchanged as the EgressSubscription domain.
    /// </summary>
    [Display(Name = "Domain", Order = 2, Description = "Atlas domain to subscribe to.", Prompt = "e.g. default")]
    public string Domain { get; set; } = string.Empty;

    /// <summary>
    /// Mode is nullable so that an unset value can be detected. With no Mode, the converter returns
    /// false and the instance skips this entry with a warning instead of failing.
    /// </summary>
    [Display(Name = "Mode", Order = 3, Description = "Subscription granularity: Type, TypeProperty, Instance, or InstanceProperty for a values subscription; TypeDescription streams the type's compiled description instead of values (TypeUri only).")]
    [Required]
    public SubscriptionMode? Mode { get; set; }

    /// <summary>
    /// EgressSubscriptionValidation.ValidateModeUris checks which of the three URIs a mode needs
    /// and reports any mismatch only as a warning.
    /// </summary>
    [Display(Name = "Type URI", Order = 4, Description = "Compound-type URI. Used by the Type, TypeProperty and TypeDescription modes; for TypeDescription it may also name an enumeration type.", Prompt = "e.g. urn:demo:Filler")]
    public string? TypeUri { get; set; }

    [Display(Name = "Instance URI", Order = 5, Description = "Instance URI. Used by the Instance and InstanceProperty modes.", Prompt = "e.g. urn:demo:F-101")]
    public string? InstanceUri { get; set; }

    [Display(Name = "Property URI", Order = 6, Description = "Property URI. Used by the TypeProperty and InstanceProperty modes.", Prompt = "e.g. urn:demo:targetTemperature")]
    public string? PropertyUri { get; set; }

    /// <summary>
    /// This value is copied into the EgressSubscription and defaults to true when the setting is
    /// absent.
    /// </summary>
    [Display(Name = "Emit full row", Order = 7, Description = "Emit every property on each change (true) or only changed columns (false). Full row is the safer egress default.")]
    [DefaultValue(true)]
    public bool EmitFullRow { get; set; } = true;

    [Display(Name = "Include watermarks", Order = 8, Description = "Include the per-row watermark in the payload. Expert flag: also delivers value-less watermark/heartbeat rows.")]
    public bool IncludeWatermarks { get; set; }

    [Display(Name = "Enum values", Order = 9, Description = "What an enumeration-typed property's value is written as: the key Atlas stores (default), the member's name, or its label.")]
    public EgressEnumValues EnumValues { get; set; }

    /// <summary>Topic to publish to. Supports value tokens (<c>[instance.uri]</c>, etc.).</summary>
    [Group("Publish", Order = 1, Label = "Publish")]
    [Display(GroupName = "Publish", Name = "Topic", Order = 1, Description = "Topic to publish to. Tokens: [subscription.branch], [subscription.domain], [subscription.name], [instance.uri], [instance.name], [type.uri], [type.name], [property.uri], [property.name]. Also resolved from the Atlas model: [instance.label], [instance.<property>] (a compound property needs its leaf, e.g. [instance.serialNumber.Value]), [type.label] and [property.label]. [instance.@name] always means the builtin.", Prompt = "e.g. selravo/[subscription.branch]/[instance.uri]/[property.uri]")]
    [Required]
    public string Topic { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to AtLeastOnce when the setting is not configured.
    /// </summary>
    [Display(GroupName = "Publish", Name = "QoS", Order = 2, Description = "MQTT quality of service: AtMostOnce (0), AtLeastOnce (1), or ExactlyOnce (2).")]
    [DefaultValue(MqttQos.AtLeastOnce)]
    public MqttQos Qos { get; set; } = MqttQos.AtLeastOnce;

    /// <summary>
    /// When this is true and an instance-grained subscription's topic has no [instance.*] token,
    /// the validator warns that instances will overwrite each other's retained message.
    /// </summary>
    [Display(GroupName = "Publish", Name = "Retain", Order = 3, Description = "Set the MQTT retain flag so the broker delivers the last message to new subscribers.")]
    public bool Retain { get; set; }
}
