using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Instances;

/// <summary>
/// Command to update one or more instance maps in a domain.
/// </summary>
/// <param name="Domain">The owning domain.</param>
/// <param name="Branch">Target branch.</param>
/// <param name="Author">Commit author.</param>
/// <param name="Items">The updates to apply.</param>
public record UpdateInstanceMapDefinitionsCommand(
	string Domain,
	string Branch,
	CommitIdentity Author,
	IReadOnlyList<InstanceMapUpdateItem> Items) : ICommand<IReadOnlyList<InstanceMapDefinition>>;

/// <summary>
/// Handles UpdateInstanceMapDefinitionsCommand: applies each update onto the
/// existing instance map in a single commit.
/// </summary>
internal sealed class UpdateInstanceMapDefinitionsCommandHandler :
	ICommandHandler<UpdateInstanceMapDefinitionsCommand, IReadOnlyList<InstanceMapDefinition>>
{
	private readonly IAtlasWriteOrchestrator _orchestrator;

	public UpdateInstanceMapDefinitionsCommandHandler(IAtlasWriteOrchestrator orchestrator)
	{
		this._orchestrator = orchestrator;
	}

	public async Task<Result<IReadOnlyList<InstanceMapDefinition>>> Handle(
		UpdateInstanceMapDefinitionsCommand request,
		CancellationToken ct)
	{
		// An empty batch is refused before the orchestrator runs, so no commit is attempted for
		// nothing.
		Error? rejected = BatchWriter.RejectEmpty(request.Items, "instance map updates");
		if (rejected is not null)
			return Result.Failure<IReadOnlyList<InstanceMapDefinition>>(rejected);

		// All items share one write and one commit message built from the whole batch, so the
		// branch gets a single commit per request.
		return await this._orchestrator.ExecuteDomainWriteAsync(
			request.Domain,
			request.Branch,
			request.Author,
			InstanceMapBatchCommitMessage.Update(request.Items),
			ApplyItems(request.Items),
			ct);
	}

	private static Func<AtlasPersistence, Result<IReadOnlyList<InstanceMapDefinition>>> ApplyItems(
		IReadOnlyList<InstanceMapUpdateItem> items)
	{
		// Each update is applied through the writer with the ontology as well as the maps, so an
		// update is checked against the domain's ontology, not just the stored map; BatchWriter
		// decides how one failing item affects the rest.
		return persistence => BatchWriter.Apply(items,
			item => InstanceMapWriter.Update(
				persistence.Ontology,
				persistence.InstanceMaps,
				item.Id,
				item.Update));
	}
}
