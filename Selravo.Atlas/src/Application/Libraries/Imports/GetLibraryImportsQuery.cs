using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Libraries.Imports;

/// <summary>
/// List the libraries imported by a library's LibraryContext.
/// </summary>
public sealed record GetLibraryImportsQuery(string Library, string? Branch) : IQuery<IReadOnlyList<string>>;
