/*
 * Holds the user-editable collector settings: the port and bind address to listen on, an optional
 * bearer token, whether the measurement becomes a tag field, and an exclusion regex for tag names.
 */
using Selravo.Collector.Abstractions;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Selravo.Collector.Telegraf;

public sealed class Settings : ICollectorSettings
{
    /// <summary>
    /// Required rejects a null value; the initializer and DefaultValue both give 8086.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Port", Description = "The port number for the web server", Order = 1, Prompt = "e.g. 8086")]
    [DefaultValue("8086")]
    [Required]
    public int? Port { get; set; } = 8086;

    /// <summary>
    /// DefaultValue does not assign the property, so a new instance starts with null here, unlike
    /// Port.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Bind Address", Description = "The network address the listener binds to. Use 127.0.0.1 when Telegraf runs on this machine, or leave blank to listen on all interfaces", Order = 2, Prompt = "e.g. 127.0.0.1")]
    [DefaultValue("127.0.0.1")]
    public string BindAddress { get; set; }

    /// <summary>
    /// PasswordPropertyText(true) marks the value for masked entry.
    /// </summary>
    [Display(GroupName = "Connection", Name = "Access Token", Description = "When set, Telegraf must send it as an Authorization: Bearer header. Leave blank to accept any connection. Leave blank to keep the stored secret.", Order = 3)]
    [PasswordPropertyText(true)]
    public string AccessToken { get; set; }

    [Display(GroupName = "Field", Name = "Use Measurement as Field", Description = "Create a tag field based on the InfluxDB Line Protocol measurement", Order = 4)]
    public bool UseMeasurementAsField { get; set; }

    [Display(GroupName = "Filter", Name = "Exclusion Filter (Regex)", Description = "A tag filter is a case-sensitive regex string applied to the resultant tagname to exclude specific tags", Order = 5, Prompt = "e.g. Line 1|.*RPM$")]
    public string Filter { get; set; }
}
