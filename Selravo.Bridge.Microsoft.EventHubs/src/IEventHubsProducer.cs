using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Bridge.Microsoft.EventHubs;

/// <summary>
/// Seam over the Azure Event Hubs producer client. The real impl, <see cref="EventHubsSdkProducer"/>,
/// batches and sends.
/// </summary>
internal interface IEventHubsProducer : IAsyncDisposable
{
    /// <summary>Send messages to the event hubs named on each message, reconnecting as needed.</summary>
    Task SendAsync(EventHubsConnectionSettings connection, IReadOnlyList<EventHubsMessage> messages,
        CancellationToken ct);
}
