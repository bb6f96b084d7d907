using MediatR;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Domains;

/// <summary>
/// Creates a new domain on a branch.
/// </summary>
/// <param name="DomainName">Required. The name of the domain to create.</param>
/// <param name="Branch">Target branch; null = default branch.</param>
/// <param name="CreatedBy">Optional identity of whoever creates the domain.</param>
/// <param name="Description">Optional description of the domain.</param>
/// <param name="Libraries">Optional libraries for the domain.</param>
public sealed record CreateDomainCommand(
    string DomainName,
    string? Branch = null,
    CommitIdentity? CreatedBy = null,
    string? Description = null,
    IReadOnlyList<string>? Libraries = null) : ICommand<string>;
