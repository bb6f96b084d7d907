/*
 * Describes Serilog's minimum-level settings: one host-wide Default level and a map of per-source
 * overrides. OptionsSource names the static LevelOptions method, which supplies the values Default
 * can take.
 */
using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Schema;

namespace Selravo.Core.Configuration.Sections;

public sealed class SerilogSettings
{
    [Display(Name = "Minimum level")]
    public SerilogMinimumLevel MinimumLevel { get; set; } = new();
}


public sealed class SerilogMinimumLevel
{
    [OptionsSource(nameof(LevelOptions))]
    [Display(Name = "Default level", Description = "Minimum log level emitted host-wide.")]
    public string? Default { get; set; }

    /// <summary>
    /// Each option's Value and Text are the same string. The six entries are Serilog's level names,
    /// ordered from most to least verbose.
    /// </summary>
    public static IEnumerable<PropertyOptionValue> LevelOptions() =>
    [
        new PropertyOptionValue { Value = "Verbose", Text = "Verbose" },
        new PropertyOptionValue { Value = "Debug", Text = "Debug" },
        new PropertyOptionValue { Value = "Information", Text = "Information" },
        new PropertyOptionValue { Value = "Warning", Text = "Warning" },
        new PropertyOptionValue { Value = "Error", Text = "Error" },
        new PropertyOptionValue { Value = "Fatal", Text = "Fatal" }
    ];

    /// <summary>
    /// Keys are source namespaces and values are level names. Both are plain strings, so these
    /// values are not checked against LevelOptions.
    /// </summary>
    [Display(Name = "Per-source overrides", Description = "Override the minimum level for specific log sources (source namespace to level).")]
    public Dictionary<string, string> Override { get; set; } = new();
}
