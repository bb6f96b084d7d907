namespace Selravo.Pulse.Services.Messages;

/// <summary>
/// Wakes the message forwarder when a message has been buffered, so it does not wait for its next
/// poll. Signals raised while the forwarder is busy collapse into one wake-up.
/// </summary>
public sealed class MessageForwardSignal
{
    private readonly SemaphoreSlim _signal = new(0, 1);

    /// <summary>Marks that a message is waiting.</summary>
    public void Notify()
    {
        try
        {
            _signal.Release();
        }
        catch (SemaphoreFullException)
        {
            // Already signalled: one wake-up covers every message buffered since.
        }
    }

    /// <summary>Waits until notified or until <paramref name="timeout"/> passes.</summary>
    /// <returns>True when notified.</returns>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        _signal.WaitAsync(timeout, cancellationToken);
}
