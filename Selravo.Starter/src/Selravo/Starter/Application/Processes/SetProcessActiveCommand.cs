using MediatR;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Starter.Application.Processes;

/// <summary>Enables or disables a service; the reconciler starts or stops it.</summary>
public sealed record SetProcessActiveCommand(string Id, bool Active) : IRequest<Result>;

internal sealed class SetProcessActiveCommandHandler(IService service) : IRequestHandler<SetProcessActiveCommand, Result>
{
    public Task<Result> Handle(SetProcessActiveCommand request, CancellationToken cancellationToken) =>
        service.SetProcessActiveAsync(request.Id, request.Active, cancellationToken);
}
