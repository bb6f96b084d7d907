namespace Selravo.Pulse.Domain.Gage;

/// <summary>
/// A flushable image of the counter set. <see cref="FlushedAt"/> records when the image was taken;
/// usage-log entries after it are replayed by <c>GageCounterRecovery.Recover</c>.
/// </summary>
public sealed class GageCounterSnapshot
{
    /// <summary>UTC instant the image was taken.</summary>
    public DateTime FlushedAt { get; init; }

    /// <summary>
    /// The counters grouped by scope id, then by metric key.
    /// </summary>
    public Dictionary<string, Dictionary<string, WindowCounter>> Counters { get; init; } = new();

    /// <summary>An empty snapshot.</summary>
    public static GageCounterSnapshot Empty => new();
}
