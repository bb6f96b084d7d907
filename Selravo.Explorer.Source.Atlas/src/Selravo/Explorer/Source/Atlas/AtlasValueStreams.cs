/*
 * Provides range reads and live subscriptions for instance property values by forwarding each call
 * to a pooled Atlas client for the given branch and domain. Both streaming methods first get a
 * connected client from ConnectedClientAsync, then yield each page unchanged. Connecting is
 * serialized per branch and domain pair by a shared semaphore. A newly started connection is
 * handed to the optional tracker through a link that is kept one per client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Atlas.Client;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Explorer.Source.Abstractions.Connection;

namespace Selravo.Explorer.Source.Atlas;

internal sealed class AtlasValueStreams : IAtlasValueStreams
{
    private readonly AtlasClientPool _pool;
    private readonly LiveConnectionTracker? _tracker;
    /// <summary>
    /// One single-slot gate per branch and domain pair, created on first use and kept for the
    /// lifetime of this object.
    /// </summary>
    private readonly ConcurrentDictionary<(string, string), SemaphoreSlim> _connectGates = new();
    /// <summary>
    /// Keeps one link per client, so a client that later reconnects is attached with the same link
    /// object.
    /// </summary>
    private readonly ConcurrentDictionary<AtlasClient, AtlasClientLink> _links = new();

    public AtlasValueStreams(AtlasClientPool pool, LiveConnectionTracker? tracker = null)
    {
        _pool = pool;
        _tracker = tracker;
    }

    /// <summary>
    /// Nothing connects until enumeration starts, and the token passed through WithCancellation
    /// reaches both the connect and the client stream.
    /// </summary>
    public async IAsyncEnumerable<ValueRowSetDto> GetRangeInstancePropertyAsync(
        string branch, string domain, string instanceUri, string propertyUri,
        long fromTicks, long toTicks, [EnumeratorCancellation] CancellationToken ct)
    {
        var client = await ConnectedClientAsync(branch, domain, ct).ConfigureAwait(false);
        await foreach (var page in client.GetRangeInstancePropertyAsync(
                           instanceUri, propertyUri, fromTicks, toTicks, ct).ConfigureAwait(false))
        {
            yield return page;
        }
    }

    public async IAsyncEnumerable<ValueRowSetDto> SubscribeToInstancePropertyAsync(
        string branch, string domain, string instanceUri, string propertyUri,
        bool includeWatermarks, [EnumeratorCancellation] CancellationToken ct)
    {
        var client = await ConnectedClientAsync(branch, domain, ct).ConfigureAwait(false);
        await foreach (var page in client.SubscribeToInstancePropertyAsync(
                           instanceUri, propertyUri, includeWatermarks, ct).ConfigureAwait(false))
        {
            yield return page;
        }
    }

    private async Task<AtlasClient> ConnectedClientAsync(string branch, string domain, CancellationToken ct)
    {
        var client = _pool.GetOrCreate(branch, domain);
        // Fast path without the gate; only a client that is already Connected is returned as is.
        if (client.State == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected) return client;
        // Collapse parallel callers for the same hub onto one connect — concurrent
        // HubConnection.StartAsync on a single instance throws.
        var gate = _connectGates.GetOrAdd((branch, domain), static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A client that is Connecting or Reconnecting is returned as is. A caller that waited
            // while another caller connected now sees Connected and skips the start.
            if (client.State == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Disconnected)
            {
                // If this throws, the tracker is not attached, the finally block still frees the
                // gate, and the exception surfaces to the enumerating caller.
                await client.ConnectAsync(ct).ConfigureAwait(false);
                // Register this connection with the live-connection tracker.
                _tracker?.Attach(_links.GetOrAdd(client, c => new AtlasClientLink(c)));
            }
        }
        finally
        {
            gate.Release();
        }
        return client;
    }
}
