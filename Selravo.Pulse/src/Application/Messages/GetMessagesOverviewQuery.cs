/*
 * Answers the message-buffer tile query by passing its dependencies to MessagesOverviewReader,
 * which counts the stored messages, finds the oldest, and adds the Portal connection state and
 * last forward time.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Portal.Client;
using Selravo.Pulse.App;
using Selravo.Pulse.Services.Messages;

namespace Selravo.Pulse.Application.Messages;

/// <summary>The message-buffer tile, as of now.</summary>
public record GetMessagesOverviewQuery() : IQuery<MessagesOverview>;

internal sealed class GetMessagesOverviewQueryHandler(
    IPulse pulse, PortalClient portalClient, IMessageForwarderStatus forwarderStatus)
    : IQueryHandler<GetMessagesOverviewQuery, MessagesOverview>
{
    /// <summary>
    /// The clock is read here in UTC, so each result reflects the moment of the request.
    /// </summary>
    public async Task<Result<MessagesOverview>> Handle(GetMessagesOverviewQuery request, CancellationToken cancellationToken) =>
        await MessagesOverviewReader.ReadAsync(pulse, portalClient, forwarderStatus, DateTime.UtcNow);
}
