/*
 * A disposable hold on a client, with a connect wait and reconnect event.
 */
namespace Selravo.Bridge;

public interface IAtlasHubConnectionLease : IAsyncDisposable
{
    IAtlasClient Client { get; }

    Task WaitConnectedAsync(CancellationToken ct);

    event Func<Task>? Reconnected;
}
