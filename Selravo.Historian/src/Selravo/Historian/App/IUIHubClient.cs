namespace Selravo.Historian.App;

/// <summary>
/// Server-to-client interface for receiving real-time updates via WebSocket.
/// </summary>
public interface IUIHubClient
{
    /// <summary>
    /// Sends an update about the status of a collector job.
    /// </summary>
    /// <param name="update">The collector status update.</param>
    /// <returns>Task representing the send operation.</returns>
    Task ReceiveCollectorStatus(CollectorStatusUpdate update);
}
