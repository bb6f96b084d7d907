/*
 * Handles the delete-stack request by passing the id to ConfigService.DeleteStackAsync and
 * returning its Result as is, so any check of the id rests with the service.
 */
using Selravo.Core.Domain.Abstractions;
using MediatR;

namespace Selravo.Starter.Application.Stacks;

public sealed record DeleteStackCommand(string Id) : IRequest<Result>;

internal sealed class DeleteStackCommandHandler(ConfigService configService) : IRequestHandler<DeleteStackCommand, Result>
{
    public async Task<Result> Handle(DeleteStackCommand request, CancellationToken cancellationToken)
    {
        Result result = await configService.DeleteStackAsync(request.Id, cancellationToken);
        return result;
    }
}
