/*
 * Deletes a gage provider by id after two checks: the id must exist, and removing it must not
 * leave a default model orphaned. The orphan check compares the full provider list before and
 * after the removal. Only then is the record deleted and the catalog-change notification
 * published, through the add handler's publisher, which sends it only when the catalog differs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using MediatR;

using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Application.Gage;

public record DeleteGageProviderCommand(string Id) : ICommand;

internal sealed class DeleteGageProviderCommandHandler : ICommandHandler<DeleteGageProviderCommand>
{
    private const string Entity = "GageProvider";

    private IPulse pulse;
    private IPublisher publisher;

    public DeleteGageProviderCommandHandler(IPulse pulse, IPublisher publisher)
    {
        this.pulse = pulse;
        this.publisher = publisher;
    }

    public async Task<Result> Handle(DeleteGageProviderCommand request, CancellationToken cancellationToken)
    {
        GageProvider? existing = await this.pulse.GageProviders.GetAsync(request.Id);

        if (existing == null)
        {
            // A missing id fails as not-found before any listing or deletion happens.
            return Result.Failure(Error.EntityNotFound(Entity, request.Id));
        }

        var before = await this.pulse.GageProviders.GetAllAsync();

        // This list only simulates the removal; nothing is written until the orphan check passes.
        var after = before.Where(p => p.Id != request.Id).ToList();

        // A device cannot be removed while removing it would orphan a
        // default model - the operator relocates the default first. Refused
        // before anything is deleted.
        Error? orphaned = GageDefaultModelRules.RefuseIfDefaultOrphaned(before, after);

        if (orphaned != null)
        {
            return Result.Failure(orphaned);
        }

        await this.pulse.GageProviders.DeleteAsync(request.Id);

        await AddGageProviderCommandHandler.PublishIfCatalogChanged(this.publisher, before, after, cancellationToken);

        return Result.Success();
    }
}
