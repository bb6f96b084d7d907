/*
 * Looks up one buffered message by its Id: the handler loads every stored message, returns the
 * first whose Id matches exactly, and gives an EntityNotFound failure when none does.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Messages;

namespace Selravo.Pulse.Application.Messages;

public record GetMessageQuery(string Id) : IQuery<Message>;

internal sealed class GetMessageQueryHandler(IPulse pulse) : IQueryHandler<GetMessageQuery, Message>
{
    private const string Entity = "Message";

    public async Task<Result<Message>> Handle(GetMessageQuery request, CancellationToken cancellationToken)
    {
        List<Message> messages = await pulse.Messages.GetAllAsync();
        // An exact match; if the store holds duplicate Ids, the first one it returns wins.
        Message? message = messages.FirstOrDefault(m => m.Id == request.Id);

        return message is null
            ? Result.Failure<Message>(Error.EntityNotFound(Entity, request.Id))
            : Result.Success(message);
    }
}
