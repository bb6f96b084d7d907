/*
 * Carries domain, branch, commit author and per-function update items; its handler returns the
 * updated function definitions.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2.Domains.Functions;

public record UpdateDomainFunctionsCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<FunctionUpdateItem> Items) : ICommand<IReadOnlyList<FunctionDefinition>>;
