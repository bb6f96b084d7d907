using System.Threading;
using System.Threading.Tasks;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Historian.Shared;

namespace Selravo.Connect.Selravo.Historian;

/// <summary>
/// The slice of connector-host behavior the historian client calls back into (data
/// ingress, (re)connect resync, credential-drift detection, renewal). <see cref="HistorianInstance"/>
/// is the concrete implementation; the interface lets the client's connect / renewal /
/// data-ingress paths be exercised against an in-memory host.
/// </summary>
internal interface IHistorianLiveHost
{
    IHistorianClient CurrentClient { get; }

    /// <summary>Swaps in a fresh client if the current one is still the stale instance.</summary>
    IHistorianClient RenewClient(IHistorianClient stale);

    /// <summary>
    /// Compared across calls to detect credential drift, so equal credentials must yield the same
    /// string.
    /// </summary>
    string CredentialFingerprint();

    /// <summary>Routes a decoded hub response to the owning datasource stream (or a sub-batch acknowledgment).</summary>
    void OnData(HubResponse response);

    /// <summary>Re-announces every datasource + re-subscribes its continuous streams after a (re)connect.</summary>
    Task OnConnectedAsync(IHistorianClient client, CancellationToken cancellationToken);

    void OnDisconnected();

    void Report(PluginConnectionResult result);
}
