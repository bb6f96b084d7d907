using System.ComponentModel.DataAnnotations;

using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Address of the identity provider that issues tokens for the client in <see cref="HistorianAuthConfig"/>.
/// </summary>
public record HistorianIdPConfig : ISourceConfigContract
{
    [Display(Name = "Host", Order = 1)]
    public required string Host { get; init; }

    [Display(Name = "Port", Order = 2)]
    [Range(1, 65535)]
    [PropertyFieldType(PropertyFieldType.Number)]
    public uint? Port { get; init; }

    [Display(Name = "Use TLS", Order = 3)]
    public bool? UseTls { get; init; }
}
