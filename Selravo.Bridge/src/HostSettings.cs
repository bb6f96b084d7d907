using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Selravo.Core.Configuration.Sections;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Schema;

namespace Selravo.Bridge;

/// <summary>Host configuration.</summary>
[Display(Name = "Host settings")]
public sealed class HostSettings
{
    /// <summary>Detailed errors.</summary>
    [Display(
        Name = "Detailed errors",
        Description = "Return full exception detail in error responses. Leave off in production.")]
    public bool DetailedErrors { get; set; }

    /// <summary>Atlas.</summary>
    [Display(
        Name = "Atlas",
        Description = "Where the Atlas hosting the value-hub is.")]
    public AtlasEndpointSettings Atlas { get; set; } = new();

    /// <summary>Egress queue.</summary>
    [Display(
        Name = "Queue",
        Description = "Per-instance egress queue size and what to do when it fills.")]
    public QueueSettings Queue { get; set; } = new();

    /// <summary>Pulse.</summary>
    [Display(
        Name = "Pulse",
        Description = "Licensing / telemetry service connection.")]
    public PulseSettings Pulse { get; set; } = new();

    /// <summary>Logging.</summary>
    [Display(
        Name = "Logging",
        Description = "Serilog minimum-level configuration.")]
    public SerilogSettings Serilog { get; set; } = new();

    /// <summary>Kestrel.</summary>
    [Display(
        Name = "Kestrel",
        Description = "HTTP / HTTPS listener endpoints.")]
    public KestrelSettings Kestrel { get; set; } = new();
}
