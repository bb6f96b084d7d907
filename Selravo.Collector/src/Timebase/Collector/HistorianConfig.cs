using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Core.Auth;
using Selravo.Historian.Client;

namespace Selravo.Collector;

/// <summary>
/// One configured historian connection that collector instances can send data to.
/// </summary>
public sealed class HistorianConfig
{
    [Display(Name = "Description", Description = "What this historian is for. Free text - nothing reads it.", Order = 2)]
    public string? Description { get; set; }

    /// <summary>
    /// Host, Port and UseTls are part of each linked collector's fingerprint, so editing them
    /// signals a restart.
    /// </summary>
    [Display(Name = "Host", Description = "The hostname or IP address of the Selravo Historian", Order = 3)]
    public string? Host { get; set; }

    [Display(Name = "Port", Description = "The port number of the Selravo Historian", Order = 4)]
    public uint? Port { get; set; }

    [Display(Name = "Use TLS", Description = "Whether to use TLS for the connection", Order = 5)]
    public bool? UseTls { get; set; }

    /// <summary>
    /// Links in CollectorInstanceConfig.Historians refer to this value; changing it breaks those
    /// links.
    /// </summary>
    [Browsable(false)]
    public string Id { get; set; } = "";

    [Display(Name = "Name", Description = "A friendly name for this historian connection", Order = 1)]
    public string Name { get; set; } = "";

    /// <summary>
    /// New connections authenticate in Host mode unless configured otherwise; this auth feeds the
    /// collector fingerprint.
    /// </summary>
    public AuthConfig Auth { get; set; } = new AuthConfig { Mode = ConnectionAuthMode.Host };
}
