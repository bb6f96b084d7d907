/*
 * Holds the simulator settings bound from configuration. Backfill gives the days of history to
 * generate, and Sequences maps each name to a Sequence that Plugin runs as one engine.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Collector.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Collector.Simulator;

[CustomPropertyEditor(AlwaysUseCustomEditor = true)]
public sealed class Settings : ICollectorSettings
{
	[Group("Simulator", Order = 0, Label = "Simulator")]
	[Display(GroupName = "Simulator", Name = "Backfill (days)",
		Description = "The number of days of historical data to generate", Prompt = "e.g. 7", Order = 1)]
	[Required]
	public int? Backfill { get; set; }

	[Display(GroupName = "Definition", Name = "Sequences",
		Description = "The named list of sequences defining steps, tags, and values for data generation", Order = 1)]
	[Browsable(false)]
	public Dictionary<string, Sequence>? Sequences { get; set; }
}
