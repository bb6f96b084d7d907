using Selravo.Portal.Client;
using Selravo.Pulse.App;
using Selravo.Pulse.Services.Messages;

namespace Selravo.Pulse.Application.Messages;

/// <summary>
/// Reads the message-buffer tile: buffer depth, the oldest buffered message, the Portal connection
/// and when the forwarder last forwarded.
/// </summary>
public static class MessagesOverviewReader
{
    public static async Task<MessagesOverview> ReadAsync(
        IPulse pulse, PortalClient portalClient, IMessageForwarderStatus forwarderStatus, DateTime nowUtc)
    {
        var messages = await pulse.Messages.GetAllAsync();
        DateTime? oldest = messages.Count == 0 ? null : messages.Min(message => message.ReceivedAt);

        return MessagesOverviewMapper.Map(
            messages.Count,
            oldest,
            portalClient.IsConnected,
            forwarderStatus.LastForwardedAt,
            nowUtc);
    }
}
