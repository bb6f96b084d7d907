namespace Selravo.Explorer.Source.Abstractions.Interfaces;

/// <summary>
/// A stateful live link the tracker can observe and verify.
/// </summary>
public interface ILiveLink
{
    /// <summary>
    /// The tracker reads this on every evaluation, so it must reflect the link's current state
    /// without blocking.
    /// </summary>
    LiveLinkState State { get; }

    /// <summary>A cheap round-trip proving the session is live. Throws on failure.</summary>
    Task VerifyAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The exception is null when the link gives no cause for the drop.
    /// </summary>
    event Action<Exception?>? Reconnecting;
    event Action? Reconnected;
    /// <summary>
    /// Closed is terminal until the link is attached again or raises Reconnected.
    /// </summary>
    event Action<Exception?>? Closed;
}

public enum LiveLinkState
{
    Connected,
    Reconnecting,
    Closed,
}
