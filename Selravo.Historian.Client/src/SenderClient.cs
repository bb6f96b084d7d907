/*
 * Wraps a client so a caller can subscribe or unsubscribe a tag within a dataset, passing each
 * call and its cancellation token straight through.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Client;

public sealed class SenderClient(Client client)
{
    private readonly Client _client = client;

    /// <summary>
    /// Completes when the wrapped client's subscribe task completes.
    /// </summary>
    public async Task Subscribe(string dataset, string tagname, CancellationToken cancellationToken)
    {
        await _client.Subscribe(dataset, tagname, cancellationToken);
    }
    public async Task Unsubscribe(string dataset, string tagname, CancellationToken cancellationToken)
    {
        await _client.Unsubscribe(dataset, tagname, cancellationToken);
    }
}
