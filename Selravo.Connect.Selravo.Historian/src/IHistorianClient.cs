using Selravo.Historian.Client;
using Selravo.Historian.Shared;
using Selravo.Core.Auth;
using Hub = Selravo.Historian.Client.Client;

namespace Selravo.Connect.Selravo.Historian;

/// <summary>
/// The Historian gateway as the connector sees it: the operations of
/// Selravo.Historian.Client.Client that the connector uses.
/// </summary>
internal interface IHistorianClient : IAsyncDisposable
{
    /// <summary>
    /// A default implementation, so implementers that hold no credential return null without
    /// overriding it.
    /// </summary>
    public ConnectionAuthResult? CurrentAuth() => null;
    Task<Dictionary<string, List<Tag>>> GetTagsAsync(string dataset, string? contains, CancellationToken cancellationToken);
    Task<TVQsResponse?> GetDataAsync(string dataset, List<string> tagnames, DateTime start, DateTime end, CancellationToken cancellationToken);
    Task EnsureAuthenticatedAsync(CancellationToken cancellationToken);

    /// <summary>Open the persistent connection and route every inbound frame through handler.</summary>
    Task ConnectAsync(Action<HubResponse> handler, CancellationToken cancellationToken);

    /// <summary>Register interest in the children of (dataset, tagname).</summary>
    Task SubscribeAsync(string dataset, string tagname, CancellationToken cancellationToken);
    /// <summary>
    /// Mirrors SubscribeAsync for the same (dataset, tagname) pair.
    /// </summary>
    Task UnsubscribeAsync(string dataset, string tagname, CancellationToken cancellationToken);

    /// <summary>Fires when the hub connection closes.</summary>
    event Action<Exception?>? HubClosed { add { } remove { } }
}

/// <summary>
/// Forwards every operation to Selravo.Historian.Client.Client.
///
/// ConnectAsync passes no TagChanged handler: every inbound frame goes through the one
/// handler it is given.
/// </summary>
internal sealed class HistorianClientAdapter(Hub inner) : IHistorianClient
{
    /// <summary>
    /// Each member passes straight to the wrapped client, adding nothing of its own.
    /// </summary>
    public Task<Dictionary<string, List<Tag>>> GetTagsAsync(string dataset, string? contains, CancellationToken cancellationToken)
        => inner.GetTagsAsync(dataset, contains, cancellationToken);

    public async Task<TVQsResponse?> GetDataAsync(string dataset, List<string> tagnames, DateTime start, DateTime end, CancellationToken cancellationToken)
        => await inner.GetDataAsync(dataset, tagnames, start, end, null, null, null, null, cancellationToken);

    public Task EnsureAuthenticatedAsync(CancellationToken cancellationToken) => inner.EnsureAuthenticatedAsync(cancellationToken);

    public ConnectionAuthResult? CurrentAuth() => inner.CurrentAuth();

    public Task ConnectAsync(Action<HubResponse> handler, CancellationToken cancellationToken)
        => inner.ConnectAsync(handler, cancellationToken, null);

    /// <summary>
    /// Adding to or removing from HubClosed goes straight to the inner ConnectionClosed, so
    /// RunAsync's unsubscribes detach from the real client.
    /// </summary>
    public event Action<Exception?>? HubClosed
    {
        add => inner.ConnectionClosed += value;
        remove => inner.ConnectionClosed -= value;
    }

    public Task SubscribeAsync(string dataset, string tagname, CancellationToken cancellationToken)
        => inner.Subscribe(dataset, tagname, cancellationToken);

    public Task UnsubscribeAsync(string dataset, string tagname, CancellationToken cancellationToken)
        => inner.Unsubscribe(dataset, tagname, cancellationToken);

    public ValueTask DisposeAsync() => inner.DisposeAsync();
}

/// <summary>
/// Stands in when a client could not be built at all (e.g. a Custom credential with an
/// unparseable endpoint). Every operation fails with the same message.
/// </summary>
internal sealed class RefusedHistorianClient(string reason) : IHistorianClient
{
    /// <summary>
    /// A new exception on every call, so faulted tasks never share one exception instance.
    /// </summary>
    private InvalidOperationException Refusal() => new(Reason);

    public Task<Dictionary<string, List<Tag>>> GetTagsAsync(string dataset, string? contains, CancellationToken cancellationToken)
        => Task.FromException<Dictionary<string, List<Tag>>>(Refusal());

    public Task<TVQsResponse?> GetDataAsync(string dataset, List<string> tagnames, DateTime start, DateTime end, CancellationToken cancellationToken)
        => Task.FromException<TVQsResponse?>(Refusal());

    /// <summary>
    /// EnsureAuthenticatedAsync and ConnectAsync fail too, so the live loop treats this client as
    /// one more failed dial.
    /// </summary>
    public Task EnsureAuthenticatedAsync(CancellationToken cancellationToken) => Task.FromException(Refusal());
    public Task ConnectAsync(Action<HubResponse> handler, CancellationToken cancellationToken) => Task.FromException(Refusal());
    public Task SubscribeAsync(string dataset, string tagname, CancellationToken cancellationToken) => Task.FromException(Refusal());
    public Task UnsubscribeAsync(string dataset, string tagname, CancellationToken cancellationToken) => Task.FromException(Refusal());

    /// <summary>
    /// It holds nothing, so disposing it does nothing.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public string Reason { get; } = reason;
}
