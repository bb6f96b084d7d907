/*
 * Returns the instance maps held in one named file of a domain branch. Handle hands the domain and
 * branch to the orchestrator's read path, along with a delegate built by GetMaps, and the delegate
 * runs against the persistence the orchestrator supplies. If the named file does not exist, the
 * result is a NotFound failure rather than an empty sequence.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Instances;

/// <summary>
/// Handles GetDomainInstanceMapsQuery by reading from Persistence.
/// </summary>
internal sealed class GetDomainInstanceMapsQueryHandler : IQueryHandler<GetDomainInstanceMapsQuery, IEnumerable<InstanceMapDefinition>>
{
	private readonly IAtlasWriteOrchestrator _orchestrator;

	public GetDomainInstanceMapsQueryHandler(IAtlasWriteOrchestrator orchestrator)
	{
		this._orchestrator = orchestrator;
	}

	public async Task<Result<IEnumerable<InstanceMapDefinition>>> Handle(
		GetDomainInstanceMapsQuery request,
		CancellationToken ct)
	{
		return await this._orchestrator.ExecuteDomainReadAsync(request.Domain, request.Branch, GetMaps(request), ct);
	}

	/// <summary>
	/// Captures the request so the lookup can run later, once persistence for that domain and
	/// branch is open.
	/// </summary>
	private static Func<AtlasPersistence, Result<IEnumerable<InstanceMapDefinition>>> GetMaps(GetDomainInstanceMapsQuery request)
	{
		return persistence =>
		{
			// The file is checked first so that a missing file gets its own error code.
			if (!persistence.InstanceMaps.FileExists(request.FileName))
				return Result.Failure<IEnumerable<InstanceMapDefinition>>(
					new Error("InstanceMapFile.NotFound", $"Instance map file '{request.FileName}' not found", ErrorType.NotFound));

			return Result.Success<IEnumerable<InstanceMapDefinition>>(
				persistence.InstanceMaps.GetInstanceMaps(request.FileName));
		};
	}
}
