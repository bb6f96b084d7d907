/*
 * Presents a historian hub client as an ILiveLink. The constructor forwards the client's
 * reconnecting, reconnected and closed notifications to this object's events. State maps the hub
 * connection state, and VerifyAsync delegates to the client's authentication check.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Historian.Client;

namespace Selravo.Explorer.Source.Historian;

internal sealed class HistorianHubLink : ILiveLink
{
    private readonly Client _client;
    public event Action<Exception?>? Reconnecting;
    public event Action? Reconnected;
    public event Action<Exception?>? Closed;

    public HistorianHubLink(Client client)
    {
        _client = client;
        // The lambdas read the events at the moment the client raises them, so handlers attached
        // after construction still receive notifications.
        client.Reconnecting += ex => Reconnecting?.Invoke(ex);
        client.Reconnected += () => Reconnected?.Invoke();
        client.ConnectionClosed += ex => Closed?.Invoke(ex);
    }

    /// <summary>
    /// Both connecting and reconnecting map to one Reconnecting state; any other hub state counts as
    /// closed.
    /// </summary>
    public LiveLinkState State => _client.HubState switch
    {
        HubConnectionState.Connected => LiveLinkState.Connected,
        HubConnectionState.Connecting or HubConnectionState.Reconnecting => LiveLinkState.Reconnecting,
        _ => LiveLinkState.Closed,
    };

    public Task VerifyAsync(CancellationToken cancellationToken) => _client.EnsureAuthenticatedAsync(cancellationToken);
}
