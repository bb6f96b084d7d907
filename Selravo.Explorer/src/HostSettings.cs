using System.ComponentModel.DataAnnotations;
using Selravo.Core.Configuration.Sections;

namespace Selravo.Explorer;

/// <summary>
/// Host-level settings: the <c>Pulse</c> / <c>Serilog</c> / <c>Kestrel</c> sections and
/// the error-detail switch. Changes take effect on the next host restart.
/// </summary>
[Display(Name = "Host settings")]
public sealed class HostSettings
{
    [Display(
        Name = "Detailed errors",
        Description = "Return full exception detail in error responses. Leave off in production.")]
    public bool DetailedErrors { get; set; }

    [Display(Name = "Pulse", Description = "Licensing / telemetry service connection.")]
    public PulseSettings Pulse { get; set; } = new();

    [Display(Name = "Logging", Description = "Serilog minimum-level configuration.")]
    public SerilogSettings Serilog { get; set; } = new();

    [Display(Name = "Kestrel", Description = "HTTP / HTTPS listener endpoints.")]
    public KestrelSettings Kestrel { get; set; } = new();
}
