/*
 * Replaces an existing gage provider after rejecting, in order, invalid ids, a body id that
 * differs from the route id, default-model rule violations and an id with no stored provider. The
 * rebuilt provider keeps the stored CreatedAt. Reconcile then works out the provider set after the
 * change and which other providers must be cleared, and the update is refused if that would orphan
 * the default. Only after that are the provider and those others saved and a catalog change
 * published.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Presentation.Mapping.Gage;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

internal sealed class UpdateGageProviderCommandHandler(
    IPulse pulse,
    IPublisher publisher)
  : ICommandHandler<UpdateGageProviderCommand, GageProviderDto>
{
  private const string Entity = "GageProvider";

  public async Task<Result<GageProviderDto>> Handle(
      UpdateGageProviderCommand request,
      CancellationToken cancellationToken)
  {
    if (!request.Request.HasValidIds())
    {
      return Result.Failure<GageProviderDto>(
          Error.EntityInvalidName(Entity, request.Request.Id));
    }

    if (request.Request.Id != request.Id)
    {
      return Result.Failure<GageProviderDto>(Error.EntityInvalidOperation(
          Entity,
          "Provider id is immutable and must match the route id."));
    }

    var modelError = GageDefaultModelRules.Validate(request.Request);
    if (modelError is not null)
    {
      return Result.Failure<GageProviderDto>(modelError);
    }

    var existing = await pulse.GageProviders.GetAsync(request.Id);
    if (existing is null)
    {
      return Result.Failure<GageProviderDto>(
          Error.EntityNotFound(Entity, request.Id));
    }

    // One timestamp serves as the provider's updatedAt and as the time passed to Reconcile, so
    // cleared providers carry the same instant.
    var now = DateTime.UtcNow;
    var provider = GageProviderDtoMapper.ToProvider(
        request.Request,
        createdAt: existing.CreatedAt,
        updatedAt: now);

    var before = await pulse.GageProviders.GetAllAsync();
    var (after, othersToClear) = GageDefaultModelRules.Reconcile(before, provider, now);

    var orphanError = GageDefaultModelRules.RefuseIfDefaultOrphaned(before, after);
    if (orphanError is not null)
    {
      return Result.Failure<GageProviderDto>(orphanError);
    }

    await pulse.GageProviders.UpdateAsync(provider);

    foreach (var other in othersToClear)
    {
      await pulse.GageProviders.UpdateAsync(other);
    }

    await AddGageProviderCommandHandler.PublishIfCatalogChanged(publisher, before, after, cancellationToken);

    return Result.Success(GageProviderDtoMapper.ToDto(provider));
  }
}
