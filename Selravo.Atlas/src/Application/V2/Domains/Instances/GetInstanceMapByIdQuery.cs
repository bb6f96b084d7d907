using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Instances;

/// <summary>
/// Query for a single instance map by its id.
/// </summary>
/// <param name="Domain">The owning domain.</param>
/// <param name="Branch">Source branch.</param>
/// <param name="Id">The instance map id.</param>
public record GetInstanceMapByIdQuery(
	string Domain,
	string Branch,
	string Id) : IQuery<InstanceMapDefinition>;

/// <summary>
/// Handles GetInstanceMapByIdQuery using Persistence — locates the owning file and returns the instance map via Persistence.InstanceMaps.
/// </summary>
internal sealed class GetInstanceMapByIdQueryHandler : IQueryHandler<GetInstanceMapByIdQuery, InstanceMapDefinition>
{
	private readonly IAtlasWriteOrchestrator _orchestrator;

	public GetInstanceMapByIdQueryHandler(IAtlasWriteOrchestrator orchestrator)
	{
		this._orchestrator = orchestrator;
	}

	public async Task<Result<InstanceMapDefinition>> Handle(GetInstanceMapByIdQuery request, CancellationToken ct)
	{
		return await this._orchestrator.ExecuteDomainReadAsync(request.Domain, request.Branch, GetRow(request), ct);
	}

	private static Func<AtlasPersistence, Result<InstanceMapDefinition>> GetRow(GetInstanceMapByIdQuery request)
	{
		return persistence =>
		{
			// The id alone does not say which file holds the map, so the owning file is located
			// first; null means no file contains it.
			string? fileName = persistence.InstanceMaps.FindFileContaining(request.Id);
			if (fileName is null)
				return Result.Failure<InstanceMapDefinition>(Error.EntityNotFound("InstanceMap", request.Id));

			// Still checked for null after the file was found, and reported with the same
			// EntityNotFound error so both misses look alike to the caller.
			InstanceMapDefinition? instanceMap = persistence.InstanceMaps.GetInstanceMap(fileName, request.Id);
			if (instanceMap is null)
				return Result.Failure<InstanceMapDefinition>(Error.EntityNotFound("InstanceMap", request.Id));

			return Result.Success(instanceMap);
		};
	}
}
