/*
 * Host-level settings: one flag for exception detail in error responses plus three nested
 * sections, each starting as a new instance rather than null.
 */
using System.ComponentModel.DataAnnotations;
using Selravo.Core.Configuration.Sections;

namespace Selravo.Atlas;

/// <summary>
/// Root host-level settings of settings.config, grouped into the sections listed below.
/// </summary>
[Display(Name = "Host settings")]
public sealed class HostSettings
{
    /// <summary>
    /// Off by default, since a bool property stays false unless configuration sets it.
    /// </summary>
    [Display(
        Name = "Detailed errors",
        Description = "Return full exception detail in error responses. Leave off in production.")]
    public bool DetailedErrors { get; set; }

    /// <summary>
    /// Starts as a new instance, so this section is not null even when settings omit it; the same
    /// holds for the two sections below.
    /// </summary>
    [Display(Name = "Pulse", Description = "Licensing / telemetry service connection.")]
    public PulseSettings Pulse { get; set; } = new();

    [Display(Name = "Logging", Description = "Serilog minimum-level configuration.")]
    public SerilogSettings Serilog { get; set; } = new();

    [Display(Name = "Kestrel", Description = "HTTP / HTTPS listener endpoints.")]
    public KestrelSettings Kestrel { get; set; } = new();
}
