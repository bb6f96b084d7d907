using System.Threading.Tasks;
using Selravo.Collector.Application.Preview;
using Selravo.Collector.Application.Throughput;

namespace Selravo.Collector.Hubs;

/// <summary>Client-side methods invoked by the server for collector SignalR clients.</summary>
public interface ICollectorHubClient
{
    /// <summary>
    /// Typed client methods are matched to browser handlers by name, so renaming breaks connected
    /// clients.
    /// </summary>
    Task ReceiveThroughput(ThroughputSampleDto sample);
    Task ReceivePreviewData(PreviewDataDeltaDto delta);
}
