/*
 * Describes how Atlas is configured and how the settings UI shows it: five folder paths, the
 * network binding and the Pulse integration. Display metadata on each property supplies its label,
 * group, order and sample prompt, and PropertyFieldType marks each path as a folder picker. The
 * path properties start empty, and the Prompt text is never assigned to them. Kestrel and Pulse
 * get their starting values here, so neither is null on a new instance.
 */
using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;
using Selravo.Starter;
namespace Selravo.Starter;

[ServiceMeta("hub", "Atlas model configuration authority.")]
public sealed class AtlasConfig : IServiceConfig, IHasNetwork
{
    [Display(
        Name = "Config",
        Description = "Path to the configuration directory (git-backed ontology, libraries, commissioning)",
        GroupName = "Paths",
        Order = 1,
        Prompt = @"C:\ProgramData\Northwind Systems\Selravo\Atlas\Config")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Config { get; set; } = string.Empty;

    [Display(
        Name = "Data",
        Description = "Path to the runtime data directory (instance state and the assistant's chat sessions, threads and exports)",
        GroupName = "Paths",
        Order = 2,
        Prompt = @"C:\ProgramData\Northwind Systems\Selravo\Atlas\Data")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Data { get; set; } = string.Empty;

    [Display(
        Name = "Logs",
        Description = "Path to the logs directory",
        GroupName = "Paths",
        Order = 3,
        Prompt = @"C:\ProgramData\Northwind Systems\Selravo\Atlas\Logs")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Logs { get; set; } = string.Empty;

    [Display(
        Name = "Settings",
        Description = "Path to the settings directory",
        GroupName = "Paths",
        Order = 4,
        Prompt = @"C:\ProgramData\Northwind Systems\Selravo\Atlas\Settings")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Settings { get; set; } = string.Empty;

    [Display(
        Name = "Certificates",
        Description = "Path to the certificates directory",
        GroupName = "Paths",
        Order = 5,
        Prompt = @"C:\ProgramData\Northwind Systems\Selravo\Atlas\Certificates")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Certificates { get; set; } = string.Empty;

    /// <summary>
    /// Has no initializer and is filled in by the constructor.
    /// </summary>
    [Display(
        Name = "Network",
        Description = "Configure network connection settings",
        GroupName = "Network",
        Order = 2)]
    public KestrelConfig Kestrel { get; set; }

    [Display(Name = "Pulse",
        Description = "Pulse integration properties",
        GroupName = "Management",
        Order = 3)]
    public RemotePulseClientConfig Pulse { get; set; } = new RemotePulseClientConfig()
    {
        Auth = new AuthConfig("Atlas")
    };

    public AtlasConfig()
    {
        // Builds the default Kestrel settings from 4551 and 4552, so a new instance never has a
        // null Kestrel.
        Kestrel = KestrelConfig.CreateDefault(4551, 4552);
    }
}
