/*
 * The typed UI hub client contract, whose methods the server calls to push instance state, config
 * changes, activity and historian status.
 */
using System.Threading.Tasks;
using Selravo.Collector.Application.Historians;
using Selravo.Collector.Application.Instances;
using Selravo.Core.Activity;

namespace Selravo.Collector.Hubs;

public interface IUIHubClient
{
    Task ReceiveInstanceState(InstanceStateUpdateDto update);
    Task ReceiveConfigChanged();
    Task ReceiveActivity(ActivityEvent ev);
    Task ReceiveHistorianStatus(HistorianStatusUpdateDto update);
}
