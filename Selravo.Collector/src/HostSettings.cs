using System.ComponentModel.DataAnnotations;
using Selravo.Core.Configuration.Sections;

namespace Selravo.Collector;

/// <summary>
/// Host-level settings: the <c>Pulse</c> / <c>Serilog</c> / <c>Kestrel</c> sections and
/// the error-detail switch. Read at startup to configure the licensing and logging
/// services; changes take effect on the next host restart.
/// </summary>
[Display(Name = "Host settings")]
public sealed class HostSettings
{
    /// <summary>
    /// Return full exception detail in error responses. Leave off in production: exception
    /// text and stack traces leak internals. A change takes effect on restart.
    /// </summary>
    [Display(
        Name = "Detailed errors",
        Description = "Return full exception detail in error responses. Leave off in production.")]
    public bool DetailedErrors { get; set; }

    /// <summary>Pulse licensing / telemetry service connection settings.</summary>
    [Display(Name = "Pulse", Description = "Licensing / telemetry service connection.")]
    public PulseSettings Pulse { get; set; } = new();

    /// <summary>Serilog minimum-level configuration.</summary>
    [Display(Name = "Logging", Description = "Serilog minimum-level configuration.")]
    public SerilogSettings Serilog { get; set; } = new();

    /// <summary>Kestrel HTTP / HTTPS listener endpoints.</summary>
    [Display(Name = "Kestrel", Description = "HTTP / HTTPS listener endpoints.")]
    public KestrelSettings Kestrel { get; set; } = new();
}
