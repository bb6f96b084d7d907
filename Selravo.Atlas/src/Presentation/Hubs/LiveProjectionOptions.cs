using System;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Tunables for the hub's live-projection subsystem.
///
/// Configuration shape:
/// <code>
/// "LiveProjection": {
///   "AllowedLatencyMs": 2000
/// }
/// </code>
/// </summary>
public sealed class LiveProjectionOptions
{
    /// <summary>
    /// Configuration section name; it also prefixes the parameter name and message of the range
    /// error.
    /// </summary>
    public const string SectionName = "LiveProjection";

    /// <summary>Default <see cref="AllowedLatencyMs"/>: 2 seconds.</summary>
    public const int DefaultAllowedLatencyMs = 2_000;

    /// <summary>Lower bound for the latency window. Zero is permitted.</summary>
    public const int MinAllowedLatencyMs = 0;

    /// <summary>Upper bound for the latency window: one day.</summary>
    public const int MaxAllowedLatencyMs = 24 * 60 * 60 * 1000;

    /// <summary>The latency window in milliseconds.</summary>
    public int AllowedLatencyMs { get; set; } = DefaultAllowedLatencyMs;

    /// <summary>The latency window in ticks.</summary>
    public long AllowedLatencyTicks => AllowedLatencyMs * 10_000L;

    /// <summary>
    /// Inclusive bounds, so zero and exactly one day both pass. Anything outside throws rather than
    /// being clamped.
    /// </summary>
    public void Validate()
    {
        // Compares against 0 directly, which matches MinAllowedLatencyMs only while that constant
        // stays zero.
        if (AllowedLatencyMs < 0 || AllowedLatencyMs > MaxAllowedLatencyMs)
        {
            throw new ArgumentOutOfRangeException(
                $"{SectionName}:{nameof(AllowedLatencyMs)}",
                AllowedLatencyMs,
                $"{SectionName}:{nameof(AllowedLatencyMs)} must be in " +
                $"[{MinAllowedLatencyMs}, {MaxAllowedLatencyMs}] milliseconds.");
        }
    }
}
