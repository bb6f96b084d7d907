/*
 * Describes the Collector's settings as edited in the Starter: six folder paths, a network
 * endpoint and a Pulse management client, each tagged with Display metadata that names, groups and
 * orders it. The constructor sets the endpoint defaults on every platform. On Windows only, it
 * also fills the Config, Data and Logs folders from CollectorDefaults.
 */
using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Starter;

[ServiceMeta("download", "Pulls data from sources into a Historian.")]
public sealed class CollectorConfig : IServiceConfig, IHasNetwork
{
    /// <summary>
    /// Order ranks the six folders inside the Paths group; Prompt only suggests a path as a hint,
    /// while the value itself starts empty.
    /// </summary>
    [Display(
        Name = "Plugins",
        Description = "Path to the plugins directory containing data collection plugins",
        GroupName = "Paths",
        Order = 1,
        Prompt = @"C:\Program Files\QuaviBex\Selravo\Collector\Plugins")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Plugins { get; set; } = string.Empty;

    [Display(
        Name = "Config",
        Description = "Path to the configuration directory",
        GroupName = "Paths",
        Order = 2,
        Prompt = @"C:\ProgramData\QuaviBex\Selravo\Collector\Config")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Config { get; set; } = string.Empty;

    [Display(
        Name = "Data",
        Description = "Path to the data directory",
        GroupName = "Paths",
        Order = 3,
        Prompt = @"C:\ProgramData\QuaviBex\Selravo\Collector\Data")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Data { get; set; } = string.Empty;

    [Display(
        Name = "Logs",
        Description = "Path to the logs directory",
        GroupName = "Paths",
        Order = 4,
        Prompt = @"C:\ProgramData\QuaviBex\Selravo\Collector\Logs")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Logs { get; set; } = string.Empty;

    [Display(
        Name = "Settings",
        Description = "Path to the settings directory",
        GroupName = "Paths",
        Order = 5,
        Prompt = @"C:\ProgramData\QuaviBex\Selravo\Collector\Settings")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Settings { get; set; } = string.Empty;

    [Display(
        Name = "Certificates",
        Description = "Path to the certificates directory",
        GroupName = "Paths",
        Order = 6,
        Prompt = @"C:\ProgramData\QuaviBex\Selravo\Collector\Certificates")]
    [PropertyFieldType(PropertyFieldType.Folder)]
    public string Certificates { get; set; } = string.Empty;

    /// <summary>
    /// There is no initializer here because the constructor assigns it before any platform check,
    /// so every new instance has one.
    /// </summary>
    [Display(
        Name = "Network",
        Description = "Configure network connection settings",
        GroupName = "Network",
        Order = 2)]
    public KestrelConfig Kestrel { get; set; }

    /// <summary>
    /// Built with an AuthConfig named for the Collector; assigning Pulse swaps out the whole
    /// object, that default included.
    /// </summary>
    [Display(
        Name = "Pulse",
        Description = "Pulse integration properties",
        GroupName = "Management",
        Order = 3)]
    public RemotePulseClientConfig Pulse { get; set; } = new()
    {
        Auth = new AuthConfig("Collector")
    };

    public CollectorConfig()
    {
        // Runs ahead of the Windows check so other platforms also get the default ports 4521 and
        // 4522.
        Kestrel = KestrelConfig.CreateDefault(4521, 4522);
        // The folders are Windows paths; elsewhere they stay empty and the Collector resolves its own.
        if (!OperatingSystem.IsWindows())
            return;
        // Only these three folders get values; Plugins, Settings and Certificates stay empty even
        // on Windows.
        Config = CollectorDefaults.ConfigPath;
        Data = CollectorDefaults.DataPath;
        Logs = CollectorDefaults.LogsPath;
    }
}
