using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Starter;

/// <summary>
/// Settings for the Selravo Bridge service.
/// </summary>
[ServiceMeta(icon: "sync_alt", description: "Publishes Selravo data out to external systems.")]
public sealed class BridgeConfig : IServiceConfig, IHasNetwork
{
	/// <summary>
	/// Gets or sets the directory containing plugin binaries.
	/// </summary>
	[Display(Name = "Plugins", Description = "Path to the plugins directory", GroupName = "Paths", Order = 1, Prompt = "C:\\Program Files\\Northwind Labs\\Selravo\\Bridge\\Plugins")]
	[PropertyFieldType(PropertyFieldType.Folder)]
	public string Plugins { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the directory containing configuration files.
	/// </summary>
	[Display(Name = "Config", Description = "Path to the configuration directory", GroupName = "Paths", Order = 2, Prompt = "C:\\ProgramData\\Northwind Labs\\Selravo\\Bridge\\Config")]
	[PropertyFieldType(PropertyFieldType.Folder)]
	public string Config { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the directory containing data files.
	/// </summary>
	[Display(Name = "Data", Description = "Path to the data directory", GroupName = "Paths", Order = 3, Prompt = "C:\\ProgramData\\Northwind Labs\\Selravo\\Bridge\\Data")]
	[PropertyFieldType(PropertyFieldType.Folder)]
	public string Data { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the directory containing log files.
	/// </summary>
	[Display(Name = "Logs", Description = "Path to the logs directory", GroupName = "Paths", Order = 4, Prompt = "C:\\ProgramData\\Northwind Labs\\Selravo\\Bridge\\Logs")]
	[PropertyFieldType(PropertyFieldType.Folder)]
	public string Logs { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the directory containing setting files.
	/// </summary>
	[Display(Name = "Settings", Description = "Path to the settings directory", GroupName = "Paths", Order = 5, Prompt = "C:\\ProgramData\\Northwind Labs\\Selravo\\Bridge\\Settings")]
	[PropertyFieldType(PropertyFieldType.Folder)]
	public string Settings { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the directory containing certificates.
	/// </summary>
	[Display(Name = "Certificates", Description = "Path to the certificates directory", GroupName = "Paths", Order = 6, Prompt = "C:\\ProgramData\\Northwind Labs\\Selravo\\Bridge\\Certificates")]
	[PropertyFieldType(PropertyFieldType.Folder)]
	public string Certificates { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the Pulse integration properties.
	/// </summary>
	[Display(Name = "Pulse", Description = "Pulse integration properties", GroupName = "Management", Order = 3)]
	public RemotePulseClientConfig Pulse { get; set; } = new() { Auth = new AuthConfig("Bridge") };

	/// <summary>
	/// Initializes a new instance of the <see cref="BridgeConfig"/> class.
	/// </summary>
	public BridgeConfig()
	{
		// Sets network defaults in the constructor, so every new instance starts with ports 4571
		// and 4572 before any stored settings are applied. The Bridge uses its own port pair, and
		// any other service on the same host must use different ports to avoid a binding clash.
		// Stored settings replace this value when they supply a Kestrel section; without one,
		// these defaults remain in effect. The Paths folders above default to empty strings, and
		// the Prompt values only suggest locations to the user.
		this.Kestrel = KestrelConfig.CreateDefault(4571, 4572);
	}

	/// <inheritdoc />
	[Display(Name = "Network", Description = "Configure network connection settings", GroupName = "Network", Order = 2)]
	public KestrelConfig Kestrel { get; set; }
}
