using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Instances;

/// <summary>
/// Command to remove one or more instance maps from a domain.
/// </summary>
/// <param name="Domain">The owning domain.</param>
/// <param name="Branch">Target branch.</param>
/// <param name="Author">Commit author.</param>
/// <param name="Ids">The instance map ids to remove.</param>
public record RemoveInstanceMapDefinitionsCommand(
	string Domain,
	string Branch,
	CommitIdentity Author,
	IReadOnlyList<string> Ids) : ICommand<IReadOnlyList<string>>;

/// <summary>
/// Handles RemoveInstanceMapDefinitionsCommand: removes each instance map
/// from the domain's instance map files in a single commit.
/// </summary>
internal sealed class RemoveInstanceMapDefinitionsCommandHandler :
	ICommandHandler<RemoveInstanceMapDefinitionsCommand, IReadOnlyList<string>>
{
	private readonly IAtlasWriteOrchestrator _orchestrator;

	public RemoveInstanceMapDefinitionsCommandHandler(IAtlasWriteOrchestrator orchestrator)
	{
		this._orchestrator = orchestrator;
	}

	public async Task<Result<IReadOnlyList<string>>> Handle(
		RemoveInstanceMapDefinitionsCommand request,
		CancellationToken ct)
	{
		// An empty id list is refused up front, so an empty removal never reaches the orchestrator
		// or produces a commit.
		Error? rejected = BatchWriter.RejectEmpty(request.Ids, "instance map ids");
		if (rejected is not null)
			return Result.Failure<IReadOnlyList<string>>(rejected);

		// Every id is removed under one commit whose message is built from the full id list.
		return await this._orchestrator.ExecuteDomainWriteAsync(
			request.Domain,
			request.Branch,
			request.Author,
			InstanceMapBatchCommitMessage.Remove(request.Ids),
			ApplyRemovals(request.Ids),
			ct);
	}

	private static Func<AtlasPersistence, Result<IReadOnlyList<string>>> ApplyRemovals(
		IReadOnlyList<string> ids)
	{
		// Removal needs only the instance map files, so unlike updates it does not consult the
		// ontology.
		return persistence => BatchWriter.Apply(ids,
			id => InstanceMapWriter.Remove(persistence.InstanceMaps, id));
	}
}
