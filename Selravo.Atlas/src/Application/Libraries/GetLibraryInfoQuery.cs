using Selravo.Core.Application.Abstractions.Queries;

namespace Selravo.Atlas.Application.Libraries;

/// <summary>
/// Requests metadata for a single library.
/// </summary>
/// <param name="Library">Name of the library.</param>
public sealed record GetLibraryInfoQuery(string Library) : IQuery<LibraryInfo>;
