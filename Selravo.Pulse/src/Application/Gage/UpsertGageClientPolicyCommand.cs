/*
 * Creates or replaces the client-level gage policy with the given id by passing the client policy
 * store, the id, the request and the current UTC time to GagePolicyOperations.UpsertAsync, which
 * calls back into the factory here.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Gage;
using Selravo.Pulse.Presentation.Mapping.Gage;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

public record UpsertGageClientPolicyCommand(string Id, GagePolicyRequest Request)
  : ICommand<GagePolicyDto>;

internal sealed class UpsertGageClientPolicyCommandHandler(IPulse pulse)
  : ICommandHandler<UpsertGageClientPolicyCommand, GagePolicyDto>
{
  /// <summary>
  /// The factory gets createdAt and updatedAt from UpsertAsync and turns a null AllowedModels into
  /// an empty list.
  /// </summary>
  public Task<Result<GagePolicyDto>> Handle(
      UpsertGageClientPolicyCommand request,
      CancellationToken cancellationToken) =>
      GagePolicyOperations.UpsertAsync(
          pulse.GageClientPolicies,
          request.Id,
          request.Request,
          DateTime.UtcNow,
          (id, req, createdAt, updatedAt) => new GageClientPolicy
          {
            Id = id,
            Metrics = GagePolicyDtoMapper.ToMetrics(req),
            AllowedModels = req.AllowedModels?.ToList() ?? [],
            CreatedAt = createdAt,
            UpdatedAt = updatedAt,
          });
}
