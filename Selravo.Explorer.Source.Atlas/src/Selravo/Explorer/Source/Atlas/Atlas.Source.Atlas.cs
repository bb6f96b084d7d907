/*
 * Holds the connection settings for an Atlas source as an immutable record: a required host, an
 * optional port and an optional TLS flag, shown to users in display order.
 */
using System.ComponentModel.DataAnnotations;

using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Connection parameters for a Selravo Atlas instance.
/// </summary>
public record AtlasIdPConfig: ISourceConfigContract
{
    [Display(Name = "Host", Order = 1)]
    public required string Host { get; init; }

    /// <summary>
    /// When set, the port must lie between 1 and 65535; a null value is not checked against that
    /// range.
    /// </summary>
    [Display(Name = "Port", Order = 2)]
    [Range(1, 65535)]
    [PropertyFieldType(PropertyFieldType.Number)]
    public uint? Port { get; init; }

    [Display(Name = "Use TLS", Order = 3)]
    public bool? UseTls { get; init; }
}
