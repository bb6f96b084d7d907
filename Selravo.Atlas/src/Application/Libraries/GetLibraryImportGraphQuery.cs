using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Libraries;

/// <summary>
/// Query for retrieving the full library import graph at a branch.
/// </summary>
public sealed record GetLibraryImportGraphQuery(string Branch)
    : IQuery<IReadOnlyDictionary<string, IReadOnlyList<string>>>;
