using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Libraries;

/// <summary>
/// Query for retrieving the libraries a library imports.
/// </summary>
public sealed record GetLibraryDependenciesQuery(string Library) : IQuery<IReadOnlyList<string>>;
