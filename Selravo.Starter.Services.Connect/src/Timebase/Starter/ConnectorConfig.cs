/*
 * Defines the settings for the connector service: six folder paths, a Pulse client block and a
 * Kestrel listener block. Display attributes give each setting its label, group and order, and
 * PropertyFieldType marks every path as a folder. All six paths start as empty strings. The
 * constructor fills Kestrel with defaults, and Pulse starts with an auth block named Connect.
 */
using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Starter;

/// <summary>Strongly-typed mirror of the <c>Connector</c> section in services.config.</summary>
[ServiceMeta("input", "Ingests data from external systems into Atlas.")]
public sealed class ConnectorConfig : IServiceConfig, IHasNetwork
{
    /// <summary>
    /// The six path settings use Order 1 to 6 within the Paths group. Prompt is only an example
    /// location shown as a hint; it is never assigned as the value.
    /// </summary>
    [Display(Name = "Plugins", Description = "Path to the plugins directory", GroupName = "Paths", Order = 1, Prompt = @"C:\Program Files\Contoso Systems\Selravo\Connector\Plugins")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Plugins { get; set; } = string.Empty;

    [Display(Name = "Config", Description = "Path to the configuration directory", GroupName = "Paths", Order = 2, Prompt = @"C:\ProgramData\Contoso Systems\Selravo\Connector\Config")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Config { get; set; } = string.Empty;

    [Display(Name = "Data", Description = "Path to the data directory", GroupName = "Paths", Order = 3, Prompt = @"C:\ProgramData\Contoso Systems\Selravo\Connector\Data")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Data { get; set; } = string.Empty;

    [Display(Name = "Logs", Description = "Path to the logs directory", GroupName = "Paths", Order = 4, Prompt = @"C:\ProgramData\Contoso Systems\Selravo\Connector\Logs")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Logs { get; set; } = string.Empty;

    [Display(Name = "Settings", Description = "Path to the settings directory", GroupName = "Paths", Order = 5, Prompt = @"C:\ProgramData\Contoso Systems\Selravo\Connector\Settings")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Settings { get; set; } = string.Empty;

    [Display(Name = "Certificates", Description = "Path to the certificates directory", GroupName = "Paths", Order = 6, Prompt = @"C:\ProgramData\Contoso Systems\Selravo\Connector\Certificates")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Certificates { get; set; } = string.Empty;

    /// <summary>
    /// The inline initializer gives a new config an AuthConfig labelled "Connect", so Pulse
    /// authentication is never null on a fresh instance.
    /// </summary>
    [Display(Name = "Pulse", Description = "Pulse integration properties", GroupName = "Management", Order = 3)]
    public RemotePulseClientConfig Pulse { get; set; }
        = new RemotePulseClientConfig
        {
            Auth = new AuthConfig("Connect"),
        };

    /// <summary>
    /// Kestrel has no inline initializer, so this constructor is the only place that gives it a
    /// default.
    /// </summary>
    public ConnectorConfig()
    {
        // HTTP listens on 4561 and HTTPS on 4562 by default. The public setter lets loaded
        // settings replace the whole block.
        Kestrel = KestrelConfig.CreateDefault(httpPort: 4561, httpsPort: 4562);
    }

    /// <summary>Web API Kestrel listener configuration.</summary>
    [Display(Name = "Network", Description = "Configure network connection settings", GroupName = "Network", Order = 2)]
    public KestrelConfig Kestrel { get; set; }
}
