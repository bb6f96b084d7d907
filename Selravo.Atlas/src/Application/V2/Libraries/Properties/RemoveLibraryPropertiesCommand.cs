/*
 * Carries a request to remove properties, given by short name, from one library branch under a
 * commit author.
 */
using Selravo.Core.Application.Abstractions.Commands;

namespace Selravo.Atlas.Application.V2.Libraries.Properties;

public record RemoveLibraryPropertiesCommand(
    string Library,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<string> Names)
    : ICommand<IReadOnlyList<string>>;
