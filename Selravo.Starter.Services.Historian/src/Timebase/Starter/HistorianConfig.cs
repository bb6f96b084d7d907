using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;
using Selravo.Core.Configuration.Abstractions;

namespace Selravo.Starter;

/// <summary>
/// Configuration settings for the Historian.
/// </summary>

[ServiceMeta("database", "Time-series ingest & query engine.")]
public sealed class HistorianConfig : IServiceConfig, IHasNetwork
{
    /// <summary>
    /// The path to the directory for data files.
    /// </summary>
    [Display(Prompt = @"C:\ProgramData\Northwind Labs\Selravo\Historian\Data", Name = "Data", Description = "Path to the data directory where time-series data is stored", GroupName = "Paths", Order = 1)]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Data { get; set; } = string.Empty;

    /// <summary>
    /// The path to the directory for log files.
    /// </summary>
    [Display(Prompt = @"C:\ProgramData\Northwind Labs\Selravo\Historian\Logs", Name = "Logs", Description = "Path to the logs directory", GroupName = "Paths", Order = 2)]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Logs { get; set; } = string.Empty;

    /// <summary>
    /// The path to the directory for settings files.
    /// </summary>
    [Display(Prompt = @"C:\ProgramData\Northwind Labs\Selravo\Historian\Settings", Name = "Settings", Description = "Path to the settings directory", GroupName = "Paths", Order = 3)]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Settings { get; set; } = string.Empty;


    /// <summary>
    /// The path to the directory for certificate files.
    /// </summary>
    [Display(Prompt = @"C:\ProgramData\Northwind Labs\Selravo\Historian\Certificates", Name = "Certificates", Description = "Path to the certificates directory", GroupName = "Paths", Order = 4)]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Certificates { get; set; } = string.Empty;

    /// <inheritdoc />
    public HistorianConfig()
    {
        // Default ports 4511 and 4512 are handed to the shared Kestrel defaults; the order of the
        // two numbers follows KestrelConfig.CreateDefault's parameters. Set here, not inline, so
        // every new instance starts from them.
        Kestrel = KestrelConfig.CreateDefault(4511, 4512);
    }
    
    /// <inheritdoc />
    [Display(Name = "Network", Description = "Configure network connection settings", GroupName = "Network", Order = 2), ]
    public KestrelConfig Kestrel { get; set; }
    
    /// <summary>
    /// Pulse auth is named "Historian", matching DisplayName in HistorianModule. The folder paths
    /// above default to empty; their Prompt values are only hints shown in the UI, not applied
    /// defaults.
    /// </summary>
    [Display(Name = "Pulse", Description = "Pulse integration properties", GroupName = "Management", Order = 3)]
    public RemotePulseClientConfig Pulse { get; set; } =
        new() { Auth = new("Historian") };
}
