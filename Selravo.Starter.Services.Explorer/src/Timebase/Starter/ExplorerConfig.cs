/*
 * Holds the settings a host sets for the Explorer web UI service: five directory paths, the
 * network endpoints and the Pulse management connection. Display attributes give each property a
 * label, group, description and order, and PropertyFieldType marks the paths as file-path fields.
 * Kestrel is filled in by the constructor and Pulse by its initializer, with an auth config named
 * "Explorer".
 */
using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Starter;

[ServiceMeta("search", "Web UI for browsing tags and trends.")]
public sealed class ExplorerConfig : IServiceConfig, IHasNetwork
{

    /// <summary>
    /// Each path property starts as an empty string. Prompt is only hint text for an empty field,
    /// not a value the property takes, so an unset path stays empty.
    /// </summary>
    [Display(Name = "Config",
        GroupName = "Paths",
        Description = "Path to the configuration directory",
        Order = 1,
        Prompt = @"C:\ProgramData\Example Vendor\Selravo\Explorer\Config")]
    [PropertyFieldType(PropertyFieldType.FilePath)]
    public string Config { get; set; } = string.Empty;

    [Display(Name = "Data",
        GroupName = "Paths",
        Description = "Path to the data directory",
        Order = 2,
        Prompt = @"C:\ProgramData\Example Vendor\Selravo\Explorer\Data")]
    [PropertyFieldType(PropertyFieldType.FilePath)]
    public string Data { get; set; } = string.Empty;
    [Display(Name = "Logs",
        GroupName = "Paths",
        Description = "Path to the logs directory",
        Order = 3,
        Prompt = @"C:\ProgramData\Example Vendor\Selravo\Explorer\Logs")]
    [PropertyFieldType(PropertyFieldType.FilePath)]
    public string Logs { get; set; } = string.Empty;

    [Display(Name = "Settings",
        GroupName = "Paths",
        Description = "Path to the settings directory",
        Order = 4,
        Prompt = @"C:\ProgramData\Example Vendor\Selravo\Explorer\Settings")]
    [PropertyFieldType(PropertyFieldType.FilePath)]
    public string Settings { get; set; } = string.Empty;
    [Display(Name = "Certificates",
        GroupName = "Paths",
        Description = "Path to the certificates directory",
        Order = 5,
        Prompt = @"C:\ProgramData\Example Vendor\Selravo\Explorer\Certificates")]
    [PropertyFieldType(PropertyFieldType.FilePath)]
    public string Certificates { get; set; } = string.Empty;

    // Server network properties
    [Display(Name = "Network",
    GroupName = "Network",
    Description = "Configure network connection settings",
    Order = 2)]
    public KestrelConfig Kestrel { get; set; }
    // Pulse integration properties
    [Display(Name = "Pulse",
        GroupName = "Management",
        Description = "Pulse integration properties",
        Order = 3)]
    public RemotePulseClientConfig Pulse { get; set; } = new RemotePulseClientConfig { Auth = new AuthConfig("Explorer") };
    public ExplorerConfig()
    {
        // Kestrel has no initializer, so this line is what makes a newly constructed config
        // non-null. The defaults are HTTP on 4531 and HTTPS on 4532, and anything that sets
        // Kestrel after construction replaces them.
        Kestrel = KestrelConfig.CreateDefault(httpPort: 4531, httpsPort: 4532);
    }
}
