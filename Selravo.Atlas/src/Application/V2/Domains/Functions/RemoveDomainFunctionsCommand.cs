using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Functions;

/// <summary>
/// Remove a group of Domain Functions, named in <c>Names</c>, from a domain branch.
/// </summary>
public record RemoveDomainFunctionsCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<string> Names) : ICommand<IReadOnlyList<string>>;
