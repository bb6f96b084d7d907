/*
 * Query that inspects an archive against a branch and scope, and returns its items and errors.
 */
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Import;

public sealed record InspectModelImportQuery(ImportScope Scope, string Branch, byte[] Archive)
    : IQuery<ModelImportInspection>;
