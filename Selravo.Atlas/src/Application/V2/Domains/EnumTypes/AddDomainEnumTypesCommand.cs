/*
 * Carries domain, branch, commit author and enum type requests; its handler returns the created
 * enumeration types.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2.Domains.EnumTypes;

public record AddDomainEnumTypesCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<AddEnumTypeRequest> Items) : ICommand<IReadOnlyList<EnumerationType>>;
