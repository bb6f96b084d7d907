using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using MediatR;

using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Presentation.Mapping.Gage;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

public record AddGageProviderCommand(GageProviderRequest Request) : ICommand<GageProviderDto>;

internal sealed class AddGageProviderCommandHandler : ICommandHandler<AddGageProviderCommand, GageProviderDto>
{
    private const string Entity = "GageProvider";

    private IPulse pulse;
    private IPublisher publisher;

    public AddGageProviderCommandHandler(IPulse pulse, IPublisher publisher)
    {
        this.pulse = pulse;
        this.publisher = publisher;
    }

    public async Task<Result<GageProviderDto>> Handle(AddGageProviderCommand request, CancellationToken cancellationToken)
    {
        // Id shape is checked before the default-model rules so that a malformed id is reported as
        // an invalid name.
        if (!request.Request.HasValidIds())
        {
            return Result.Failure<GageProviderDto>(Error.EntityInvalidName(Entity, request.Request.Id));
        }

        var validation = GageDefaultModelRules.Validate(request.Request);

        if (validation != null)
        {
            return Result.Failure<GageProviderDto>(validation);
        }

        // One timestamp serves as both created and updated time, and also stamps any provider
        // displaced off the default.
        var now = DateTime.UtcNow;

        GageProvider provider = GageProviderDtoMapper.ToProvider(request.Request, now, now);

        var before = await this.pulse.GageProviders.GetAllAsync();

        // Reconcile returns the prospective full set plus the existing providers whose default
        // claim the new one displaces; nothing is written yet.
        var (after, othersToClear) = GageDefaultModelRules.Reconcile(before, provider, now);

        // Refusing before any write keeps every device's model default
        // resolvable without the handler ever having to choose a model for
        // an orphaned device.
        Error? orphaned = GageDefaultModelRules.RefuseIfDefaultOrphaned(before, after);

        if (orphaned != null)
        {
            return Result.Failure<GageProviderDto>(orphaned);
        }

        // The add and the displaced updates are separate writes, so a failure among the updates
        // can leave two defaults stored until retried.
        await this.pulse.GageProviders.AddAsync(provider);

        // Providers displaced off the catalog default persist BEFORE the
        // change is announced, so the catalog push observes the settled
        // claim rather than a transient where two models both default.
        foreach (var cleared in othersToClear)
        {
            await this.pulse.GageProviders.UpdateAsync(cleared);
        }

        await PublishIfCatalogChanged(this.publisher, before, after, cancellationToken);

        return Result.Success(GageProviderDtoMapper.ToDto(provider));
    }

    // Runs after every write, so the notification only announces a persisted
    // catalog change. The gate is a descriptor diff - the catalog as
    // projected - so a change that leaves the projection identical does not
    // fan out.
    internal static Task PublishIfCatalogChanged(IPublisher publisher,
        IEnumerable<GageProvider> before, IEnumerable<GageProvider> after, CancellationToken cancellationToken)
    {
        // Both sides are projected without a license, so licensing state never counts as a catalog
        // change; the broadcast applies the license only when it pushes.
        var changed = !GageModelCatalogProjection.SameCatalog(
            GageModelCatalogProjection.Project(before, null), GageModelCatalogProjection.Project(after, null));

        return changed ? publisher.Publish(new GageCatalogChangedNotification(), cancellationToken) : Task.CompletedTask;
    }
}
