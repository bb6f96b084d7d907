/*
 * Binds the Starter's own settings: a flag for detailed error responses plus Serilog and Kestrel
 * sections, each starting as a new instance so neither is null; the Display attributes supply the
 * editor's labels and descriptions.
 */
using System.ComponentModel.DataAnnotations;
using Selravo.Core.Configuration.Sections;

namespace Selravo.Starter;

/// <summary>
/// The Starter's own settings.config, as edited under Settings → Host.
/// </summary>
[Display(Name = "Host settings")]
public sealed class HostSettings
{
    [Display(Name = "Detailed errors", Description = "Return full exception detail in error responses. Leave off in production.")]
    public bool DetailedErrors { get; set; }

    [Display(Name = "Logging", Description = "Serilog minimum-level configuration.")]
    public SerilogSettings Serilog { get; set; } = new();

    [Display(Name = "Kestrel", Description = "HTTP / HTTPS listener endpoints.")]
    public KestrelSettings Kestrel { get; set; } = new();
}
