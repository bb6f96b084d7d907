/*
 * Holds the bindable settings of one Sparkplug B egress instance, grouped by attributes into
 * Connection, Edge Node and Subscriptions sections for the host's settings form and schema. The
 * property initializers supply the runtime defaults, while each DefaultValue attribute only
 * describes a default and assigns nothing, so the two must be kept equal by hand. GroupId and
 * EdgeNodeId make up the Edge Node identity, which the instance reads once when it is built.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Bridge.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.Eclipse.SparkplugB;

/// <summary>Settings for a Sparkplug B egress instance: one Edge Node on one MQTT broker.</summary>
public sealed class SparkplugBEgressOptions : IBridgeSettings
{
    /// <summary>
    /// Group appears only on the first property of each section and sets that section's order and
    /// label; the properties after it join the section through Display.GroupName.
    /// </summary>
    [Group("Connection", Order = 0, Label = "Connection")]
    [Display(GroupName = "Connection", Name = "Host", Order = 1, Description = "MQTT broker hostname or IP address the Edge Node publishes to.", Prompt = "e.g. localhost")]
    [Required]
    public string Host { get; set; } = string.Empty;

    [Display(GroupName = "Connection", Name = "Port", Order = 2, Description = "Broker TCP port. 1883 for plain MQTT, 8883 for TLS.")]
    [DefaultValue(1883)]
    public int Port { get; set; } = 1883;

    [Display(GroupName = "Connection", Name = "Client ID", Order = 3, Description = "MQTT client identifier. Leave blank to let the library assign one.")]
    public string ClientId { get; set; } = string.Empty;

    [Display(GroupName = "Connection", Name = "Username", Order = 4, Description = "Username for broker authentication. Leave blank for anonymous brokers.")]
    public string? Username { get; set; }

    [Display(GroupName = "Connection", Name = "Password", Order = 5, Description = "Password for broker authentication. Leave blank to keep the stored secret.")]
    [DataType(DataType.Password)]
    public string? Password { get; set; }

    [Display(GroupName = "Connection", Name = "Use TLS", Order = 6, Description = "Connect over TLS. Usually paired with port 8883.")]
    public bool UseTls { get; set; }

    [Display(GroupName = "Connection", Name = "Keep-alive", Order = 7, Description = "MQTT keep-alive interval — how often a ping keeps an idle connection open.")]
    [DefaultValue(typeof(TimeSpan), "00:00:15")]
    public TimeSpan KeepAlive { get; set; } = TimeSpan.FromSeconds(15);

    [Display(GroupName = "Connection", Name = "QoS", Order = 8, Description = "MQTT quality of service for data messages: AtMostOnce (0), AtLeastOnce (1), or ExactlyOnce (2).")]
    [DefaultValue(SparkplugQos.AtMostOnce)]
    public SparkplugQos Qos { get; set; } = SparkplugQos.AtMostOnce;

    [Group("Edge Node", Order = 1, Label = "Edge Node")]
    [Display(GroupName = "Edge Node", Name = "Group ID", Order = 1, Description = "Sparkplug Group ID: the first topic level after spBv1.0.", Prompt = "e.g. Plant1")]
    [Required]
    public string GroupId { get; set; } = string.Empty;

    [Display(GroupName = "Edge Node", Name = "Edge Node ID", Order = 2, Description = "Sparkplug Edge Node ID this Bridge instance publishes as.", Prompt = "e.g. SelravoBridge")]
    [Required]
    public string EdgeNodeId { get; set; } = string.Empty;

    [Display(GroupName = "Edge Node", Name = "Retain births", Order = 3, Description = "Publish NBIRTH and DBIRTH certificates with the MQTT retain flag.")]
    public bool RetainBirths { get; set; }

    [Group("Subscriptions", Order = 2, Label = "Subscriptions")]
    [Display(GroupName = "Subscriptions", Name = "Subscriptions", Order = 1, Description = "Atlas value-hub subscriptions this Edge Node publishes, keyed by a name of your choice. Each decoded row becomes DDATA of its Device.")]
    public IReadOnlyDictionary<string, SparkplugBEgressSubscriptionOptions> Subscriptions { get; set; } =
        ReadOnlyDictionary<string, SparkplugBEgressSubscriptionOptions>.Empty;
}
