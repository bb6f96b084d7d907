/*
 * Deletes a service instance only when the live service view shows it inactive and Stopped;
 * otherwise the call fails and names the service. An id the live view doesn't know goes straight
 * to ConfigService, which decides the outcome.
 */
using Selravo.Core.Domain.Abstractions;
using Selravo.Starter.Domain.Errors;

namespace Selravo.Starter.Application.Services;

public sealed record DeleteServiceCommand(string Id) : IRequest<Result>;

internal sealed class DeleteServiceCommandHandler : IRequestHandler<DeleteServiceCommand, Result>
{
    private readonly ConfigService _configService;
    private readonly IService _service;

    public DeleteServiceCommandHandler(ConfigService configService, IService service)
    {
        _configService = configService;
        _service = service;
    }

    public async Task<Result> Handle(DeleteServiceCommand request, CancellationToken cancellationToken)
    {
        var existing = _service.FindService(request.Id);
        // Both conditions must hold, so an inactive service in any status other than Stopped is
        // still refused.
        if (existing is not null && (existing.Active || existing.Status != Enums.Status.Stopped))
            return Result.Failure(ConfigErrors.ServiceNotStopped(existing.Name));
        return await _configService.DeleteServiceAsync(request.Id, cancellationToken);
    }
}
