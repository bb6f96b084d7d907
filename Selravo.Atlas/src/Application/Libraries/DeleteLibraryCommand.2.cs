/*
 * Carries a library delete request: the library name, the branch to delete it on, and an optional
 * commit author.
 */
using Selravo.Atlas.Application.Domains;
using Selravo.Atlas.Infrastructure;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Libraries;

public sealed record DeleteLibraryCommand(
    string Name,
    string Branch,
    CommitIdentity? DeletedBy = null) : ICommand<DeleteOutcome>;
