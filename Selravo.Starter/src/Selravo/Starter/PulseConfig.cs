using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Starter;

/// <summary>
/// Settings of the Pulse service, grouped into Paths and Network like the other service configs.
/// Pulse is the identity provider itself, so it carries no Pulse client section.
/// </summary>
[ServiceMeta("verified_user", "Identity, licensing and certificates for every service.")]
public sealed class PulseConfig : IServiceConfig, IHasNetwork
{
    /// <summary>
    /// Folder paths default to empty; the Prompt path is only the hint shown in the editor.
    /// </summary>
    [Display(Name = "Config", Description = "Path to the configuration directory", GroupName = "Paths", Order = 1,
        Prompt = @"C:\ProgramData\Northwind Labs\Selravo\Pulse\Config")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Config { get; set; } = string.Empty;

    [Display(Name = "Data", Description = "Path to the data directory", GroupName = "Paths", Order = 2,
        Prompt = @"C:\ProgramData\Northwind Labs\Selravo\Pulse\Data")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Data { get; set; } = string.Empty;

    [Display(Name = "Logs", Description = "Path to the logs directory", GroupName = "Paths", Order = 3,
        Prompt = @"C:\ProgramData\Northwind Labs\Selravo\Pulse\Logs")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Logs { get; set; } = string.Empty;

    [Display(Name = "Settings", Description = "Path to the settings directory", GroupName = "Paths", Order = 4,
        Prompt = @"C:\ProgramData\Northwind Labs\Selravo\Pulse\Settings")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Settings { get; set; } = string.Empty;

    [Display(Name = "Certificates", Description = "Path to the certificates directory", GroupName = "Paths", Order = 5,
        Prompt = @"C:\ProgramData\Northwind Labs\Selravo\Pulse\Certificates")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Certificates { get; set; } = string.Empty;

    [Display(Name = "Network", Description = "Configure network connection settings", GroupName = "Network", Order = 2)]
    public KestrelConfig Kestrel { get; set; }

    public PulseConfig()
    {
        // Default web ports 4541 and 4542, distinct from those of the other services.
        Kestrel = KestrelConfig.CreateDefault(4541, 4542);
    }
}
