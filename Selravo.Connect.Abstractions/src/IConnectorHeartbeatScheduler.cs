/*
 * Contract for per-subscription heartbeat timers: register with an interval and a latency, reset
 * on each value emit, and remove.
 */
using System;

namespace Selravo.Connect.Abstractions
{
    public interface IConnectorHeartbeatScheduler
    {
        void Register(Guid subscriptionId, TimeSpan heartbeatInterval, TimeSpan allowedLatency);

        void NotifyValueEmit(Guid subscriptionId);

        void Unregister(Guid subscriptionId);
    }
}
