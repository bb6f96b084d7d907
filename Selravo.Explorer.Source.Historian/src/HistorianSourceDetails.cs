/*
 * Holds the connection settings for a Historian source: host, port and TLS under General, and
 * optional credentials under Authentication. Attributes give each property's label, order,
 * validation and default.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Historian;

public record HistorianSourceDetails : SourceDetails
{
    [Display(GroupName = "General", Name = "Host", Order = 1,
        Description = "Hostname or IP address of the Historian server")]
    [Required]
    public required string Host { get; init; } = "";

    /// <summary>
    /// Port must be between 1 and 65535. Both the initializer and DefaultValue give 5000, so a
    /// changed default must be changed in both places.
    /// </summary>
    [Display(GroupName = "General", Name = "Port", Order = 2)]
    [Range(1, 65535)]
    [PropertyFieldTypeAttribute(PropertyFieldType.Number)]
    [DefaultValue(5000)]
    public int Port { get; init; } = 5000;
    
    [Display(GroupName = "General", Name = "Use TLS", Order = 3)]
    [DefaultValue(false)]
    public bool UseTls { get; init; } = false;

    /// <summary>
    /// Stays null unless authentication settings are supplied.
    /// </summary>
    [Display(GroupName = "Authentication", Name = "Authentication", Order = 4)]
    public HistorianAuthConfig? Auth { get; init; } = null;
}
