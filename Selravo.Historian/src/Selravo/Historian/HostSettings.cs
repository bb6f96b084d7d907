/*
 * Settings model for the host, with sections for error detail, Pulse, Serilog, Kestrel and the
 * PostgreSQL-wire listener; the Display and field-type attributes supply labels, hints and input
 * kinds for editing it.
 */
using Selravo.Historian;
using System.ComponentModel.DataAnnotations;
using Selravo.Core.Configuration.Sections;
using Selravo.Core.UI.Annotations;

namespace Selravo.Historian;

[Display(Name = "Host settings")]
public sealed class HostSettings
{
    [Display(Name = "Detailed errors", Description = "Return full exception detail in error responses. Leave off in production.")]
    public bool DetailedErrors { get; set; }

    /// <summary>
    /// Section objects start as new instances, so a section absent from the input keeps its
    /// defaults instead of being null.
    /// </summary>
    [Display(Name = "Pulse", Description = "Licensing / telemetry service connection.")]
    public PulseSettings Pulse { get; set; } = new();

    [Display(Name = "Logging", Description = "Serilog minimum-level configuration.")]
    public SerilogSettings Serilog { get; set; } = new();

    [Display(Name = "Kestrel", Description = "HTTP / HTTPS listener endpoints.")]
    public KestrelSettings Kestrel { get; set; } = new();

    [Display(Name = "PGWire", Description = "PostgreSQL-wire SQL endpoint. Ships on with a default login; change the password.")]
    public PGWireSettings PGWire { get; set; } = new();
}

public sealed class PGWireSettings
{
    [Display(Name = "Enabled", Description = "Open the PostgreSQL-wire SQL listener. Requires both Username and Password below.")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Nullable, so an unset port differs from 0; 5432 is only the prompt shown, not a value
    /// assigned here.
    /// </summary>
    [PropertyFieldType(Selravo.Core.UI.Enums.PropertyFieldType.Port)]
    [Display(Name = "Port", Prompt = "5432")]
    public int? Port { get; set; }

    [Display(Name = "Username")]
    public string? Username { get; set; }

    /// <summary>
    /// Marked as a password so editors can mask the value.
    /// </summary>
    [DataType(DataType.Password)]
    [Display(Name = "Password", Description = "Leave blank to keep the current value.")]
    public string? Password { get; set; }
}
