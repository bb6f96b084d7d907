/*
 * Contract for a sender plugin: it is initialized with historian sender clients, runs a loop, and
 * handles incoming hub responses.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Client;

public interface ISenderPlugin
{
    Task InitAsync(List<SenderClient> historians, CancellationToken cancellationToken);

    Task LoopAsync(CancellationToken cancellationToken);

    Task HandleDataAsync(HubResponse data, CancellationToken cancellationToken);
}
