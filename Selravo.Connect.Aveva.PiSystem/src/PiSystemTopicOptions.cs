using System.ComponentModel.DataAnnotations;

namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>Settings for one published topic.</summary>
public sealed class PiSystemTopicOptions
{
    /// <summary>PI Point name filter this topic browses.</summary>
    [Display(Name = "Name filter", Order = 1, Prompt = "e.g. Plant.*.Temp*",
        Description = "PI Point name filter this topic browses (PI Web API glob syntax, e.g. 'Plant.*.Temp*').")]
    [Required]
    public string NameFilter { get; set; } = string.Empty;
}
