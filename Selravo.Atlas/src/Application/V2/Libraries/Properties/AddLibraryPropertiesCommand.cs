/*
 * Carries a request to add a batch of property definitions to one library branch, recorded under a
 * commit author.
 */
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;

namespace Selravo.Atlas.Application.V2.Libraries.Properties;

public record AddLibraryPropertiesCommand(
    string Library,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<AddPropertyRequest> Items)
    : ICommand<IReadOnlyList<PropertyDefinition>>;
