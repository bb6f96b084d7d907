/*
 * Holds the broker connection settings and the named subscription map for one MQTT egress
 * instance. PluginSettings.BindSettings fills it when an instance is created and again on each
 * configuration change. The Group and Display attributes lay out the properties window, with
 * connection fields first and subscriptions second, each sorted by Order. The connection test
 * reads Host, Port, credentials, UseTls and KeepAlive, but it always forces a clean session and
 * uses its own client identifier.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Bridge.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.MQTT;

/// <summary>
/// Connection settings for a MQTT egress plugin instance, bound from the instance's
/// <c>appsettings</c> section. The subscription list is keyed by a stable, user-supplied name.
/// </summary>
public sealed class MqttEgressOptions : IBridgeSettings
{
    /// <summary>
    /// MqttConnectionClassifier.UnusableEndpoint refuses a blank or whitespace Host before any
    /// connect is attempted.
    /// </summary>
    [Group("Connection", Order = 0, Label = "Connection")]
    [Display(GroupName = "Connection", Name = "Host", Order = 1, Description = "MQTT broker hostname or IP address this instance publishes to.", Prompt = "e.g. localhost")]
    [Required]
    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// The same endpoint check refuses values outside 1 to 65535, such as 0 or 70000.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Port", Order = 2, Description = "Broker TCP port. 1883 for plain MQTT, 8883 for TLS.")]
    [DefaultValue(1883)]
    public int Port { get; set; } = 1883;

    /// <summary>
    /// The connection test does not use this; it connects with a fresh selravo-bridge-probe-
    /// identifier.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Client ID", Order = 3, Description = "MQTT client identifier. Leave blank to let the library assign one.")]
    public string? ClientId { get; set; }

    /// <summary>
    /// The connection test sends credentials only when this is non-empty.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Username", Order = 4, Description = "Username for broker authentication. Leave blank for anonymous brokers.")]
    public string? Username { get; set; }

    /// <summary>
    /// When Username is set, the connection test sends a null Password as an empty string.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Password", Order = 5, Description = "Password for broker authentication. Leave blank to keep the stored secret.")]
    [DataType(DataType.Password)]
    public string? Password { get; set; }

    /// <summary>
    /// The test applies TLS with default options only and leaves the port unchanged, so 8883 must
    /// be set explicitly.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Use TLS", Order = 6, Description = "Connect over TLS. Usually paired with port 8883.")]
    public bool UseTls { get; set; }

    /// <summary>
    /// The connection test ignores this value and always starts a clean session.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Clean session", Order = 7, Description = "Start a clean MQTT session with no persisted client state.")]
    [DefaultValue(true)]
    public bool CleanSession { get; set; } = true;

    [Display(GroupName = "Connection", Name = "Keep-alive", Order = 8, Description = "MQTT keep-alive interval — how often a ping keeps an idle connection open.")]
    [DefaultValue(typeof(TimeSpan), "00:00:15")]
    public TimeSpan KeepAlive { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Defaults to an empty map. Each key becomes the EgressSubscription name, and the instance
    /// skips any entry with no Mode, logging a warning.
    /// </summary>
    [Group("Subscriptions", Order = 1, Label = "Subscriptions")]
    [Display(GroupName = "Subscriptions", Name = "Subscriptions", Order = 1, Description = "Atlas value-hub subscriptions this instance publishes, keyed by a name of your choice. Each subscription publishes one MQTT message per decoded row to its topic.")]
    public IReadOnlyDictionary<string, MqttEgressSubscriptionOptions> Subscriptions { get; set; } =
        ReadOnlyDictionary<string, MqttEgressSubscriptionOptions>.Empty;
}
