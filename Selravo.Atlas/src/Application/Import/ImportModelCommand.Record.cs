/*
 * Imports the listed Names from an archive onto a branch within a scope as Author, and returns an
 * inspection.
 */
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Import;

public sealed record ImportModelCommand(
    ImportScope Scope,
    string Branch,
    byte[] Archive,
    IReadOnlyList<string> Names,
    CommitIdentity Author
) : ICommand<ModelImportInspection>;
