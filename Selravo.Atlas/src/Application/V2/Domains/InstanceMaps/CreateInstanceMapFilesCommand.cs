using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.InstanceMaps;

/// <summary>
/// Command to create one or more InstanceMaps/*.tmap.yml files in a domain.
/// </summary>
/// <param name="Domain">The owning domain.</param>
/// <param name="Branch">Target branch.</param>
/// <param name="Author">Commit author.</param>
/// <param name="FileNames">Instance map file names to create (e.g. "Motor.tmap.yml").</param>
public record CreateInstanceMapFilesCommand(
	string Domain,
	string Branch,
	CommitIdentity Author,
	IReadOnlyList<string> FileNames) : ICommand<IReadOnlyList<string>>;
