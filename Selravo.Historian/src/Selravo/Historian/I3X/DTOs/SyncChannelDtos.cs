using System.Text.Json.Serialization;

namespace Selravo.Historian.I3X.DTOs;

/// <summary>
/// The only frame PUSHED to subscribed channels: all tags that changed
/// within one coalesce window (05 §5.3.1 "new data from the field device").
/// </summary>
public record SyncBatch
{
    /// <summary>Monotonic per-connection; gaps signal a lossy window (05 §6.1).</summary>
    public ulong SequenceNumber { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a batch with no changes serializes as [] rather than null.
    /// </summary>
    public List<SyncUpdateEntry> Updates { get; init; } = [];
}

/// <summary>Per-tag Value/Quality/Timestamp triple (05 §2.1.1).</summary>
public record ValueQualityTimestamp
{
    /// <summary>
    /// Dynamic value — the native type per intent/06 §2.2. JSON serializes
    /// it as ANY JSON value, which the value-notification spec explicitly
    /// permits.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public object? Value { get; init; }

    /// <summary>
    /// Used as-is when a producer sets no quality.
    /// </summary>
    public string Quality { get; init; } = "Good";
    public string Timestamp { get; init; } = "";
}
