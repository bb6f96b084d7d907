using System.Collections.Generic;
using Selravo.Core.UI.Annotations;
using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Schema;

namespace Selravo.Bridge;

/// <summary>Per-instance egress queue sizing and the overflow policy.</summary>
public sealed class QueueSettings
{
    /// <summary>Capacity in batches of each instance's bounded egress queue.</summary>
    [Display(Name = "Channel capacity", Description = "Bounded egress queue size per instance, in batches.")]
    public int? ChannelCapacity { get; set; }

    /// <summary>What to do when an instance's egress queue fills.</summary>
    [OptionsSource(nameof(BackpressureOptions))]
    [Display(Name = "Backpressure mode",
        Description = "What to do when an instance's egress queue fills.")]
    public string? BackpressureMode { get; set; }

    /// <summary>
    /// Per-instance cap on rows held per subscription while a destination has no value yet;
    /// beyond it the oldest held row is dropped.
    /// </summary>
    [Display(Name = "Held rows per instance",
        Description = "Rows held per subscription and instance while a destination has no value yet; the oldest is dropped beyond it.")]
    public int? HeldRowsPerInstance { get; set; }

    /// <summary>The choices offered for the backpressure mode.</summary>
    public static IEnumerable<PropertyOptionValue> BackpressureOptions() =>
    [
        new() { Value = "Wait", Text = "Wait — block the producer (no data loss)" },
        new() { Value = "DropOldest", Text = "Drop oldest — evict the oldest queued batch" }
    ];
}
