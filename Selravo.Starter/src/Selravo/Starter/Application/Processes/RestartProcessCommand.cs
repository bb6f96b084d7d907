using MediatR;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Starter.Application.Processes;

/// <summary>Stops the service if it runs, clears its suspension and starts it again.</summary>
public sealed record RestartProcessCommand(string Id) : IRequest<Result>;

internal sealed class RestartProcessCommandHandler(IService service) : IRequestHandler<RestartProcessCommand, Result>
{
    public Task<Result> Handle(RestartProcessCommand request, CancellationToken cancellationToken) =>
        service.RestartProcessAsync(request.Id, cancellationToken);
}
