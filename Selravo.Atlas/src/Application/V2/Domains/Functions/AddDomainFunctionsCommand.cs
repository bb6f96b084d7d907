using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;

namespace Selravo.Atlas.Application.V2.Domains.Functions;

/// <summary>
/// Adds function definitions to an Atlas domain in one commit: the whole batch is
/// all-or-nothing. Reuses the existing <see cref="AddFunctionRequest"/> body model.
/// </summary>
/// <param name="Domain">The domain (or folder path) that will own the functions.</param>
/// <param name="Branch">The Atlas branch to write to.</param>
/// <param name="Author">The commit identity recorded as the author of the write.</param>
/// <param name="Items">The function definitions to add; one commit regardless of length.</param>
public record AddDomainFunctionsCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<AddFunctionRequest> Items) : ICommand<IReadOnlyList<FunctionDefinition>>;
