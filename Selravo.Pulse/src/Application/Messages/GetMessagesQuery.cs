/*
 * Pages the buffered messages: the handler loads all of them, sorts newest first by ReceivedAt and
 * only then applies Skip and Take.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Messages;

namespace Selravo.Pulse.Application.Messages;

/// <summary>
/// One page of the buffered messages, newest first.
/// </summary>
public record GetMessagesQuery(int Skip, int Take) : IQuery<List<Message>>;

internal sealed class GetMessagesQueryHandler(IPulse pulse) : IQueryHandler<GetMessagesQuery, List<Message>>
{
    public async Task<Result<List<Message>>> Handle(GetMessagesQuery request, CancellationToken cancellationToken)
    {
        List<Message> messages = await pulse.Messages.GetAllAsync();

        // Example: Skip 20 and Take 10 give the 21st to 30th newest; a Skip past the end yields an
        // empty list, not a failure.
        return messages
            .OrderByDescending(message => message.ReceivedAt)
            .Skip(request.Skip)
            .Take(request.Take)
            .ToList();
    }
}
