using Selravo.Pulse.Services.Messages;

namespace Selravo.Pulse.App;

/// <summary>
/// The Pulse Status overview's message-buffer tile: depth, the age of the oldest buffered
/// message against the retention window, and whether the forwarder is currently connected.
/// Pure data.
/// </summary>
public sealed record MessagesOverview(
    int Depth,
    MessageBufferHeadroom OldestAgeHeadroom,
    ForwarderStatus Forwarder);

/// <summary>
/// How close the oldest buffered message is to the retention cap.
/// <para>
/// <see cref="Max"/> is the retention window in days, the denominator the bar needs
/// (<c>Value / Max</c>). <see cref="Disabled"/> is set when that window is zero, so the renderer
/// can flag the case instead of showing a meaningless bar.
/// </para>
/// </summary>
public sealed record MessageBufferHeadroom(double Value, double Max, bool Disabled);

/// <summary>
/// Whether the forwarder is connected, and when it last forwarded (absent if it has not yet).
/// </summary>
public sealed record ForwarderStatus(
    bool Connected,
    DateTime? LastForwardedAt);

/// <summary>
/// Builds the message-buffer tile from raw values read by the caller. The caller supplies nowUtc so
/// the age is measured against one clock per snapshot.
/// </summary>
public static class MessagesOverviewMapper
{
    /// <summary>
    /// Value is the oldest message's age in days, clamped at zero so a timestamp later than nowUtc
    /// gives 0 instead of a negative bar. For example, a message received 2.5 days before nowUtc
    /// gives Value 2.5. An empty buffer (null oldestReceivedAt) also gives 0. When the retention
    /// window is zero, Max is 0 and Disabled is true, so the renderer must not divide Value by Max.
    /// </summary>
    public static MessagesOverview Map(
        int depth,
        DateTime? oldestReceivedAt,
        bool forwarderConnected,
        DateTime? lastForwardedAt,
        DateTime nowUtc) =>
        new(
            depth,
            new MessageBufferHeadroom(
                Value: oldestReceivedAt is { } at ? Math.Max(0, (nowUtc - at).TotalDays) : 0,
                Max: MessageRetention.Window.TotalDays,
                Disabled: MessageRetention.Window.TotalDays == 0),
            new ForwarderStatus(forwarderConnected, lastForwardedAt));
}
