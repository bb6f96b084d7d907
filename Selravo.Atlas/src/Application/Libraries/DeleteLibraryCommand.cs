using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Application.Domains;

namespace Selravo.Atlas.Application.Libraries;

/// <summary>
/// Deletes a library on a branch.
/// </summary>
public sealed record DeleteLibraryCommand(
    string Name,
    string? Branch = null,
    CommitIdentity? DeletedBy = null
) : ICommand<DeleteOutcome>;
