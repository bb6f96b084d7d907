/*
 * Looks up one library by name and returns NotFound when the resolver has no path for it.
 * Otherwise it returns LibraryInfo with that path, the description read from the library file, and
 * a read-only flag that is set when the name matches an embedded system library, with or without
 * ".jsonld", in any letter case.
 */
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Libraries;

/// <summary>
/// Resolves metadata for a single library: file path, description from
/// <c>owl:Ontology</c>, and whether it's a read-only system library.
/// </summary>
internal sealed class GetLibraryInfoQueryHandler : IQueryHandler<GetLibraryInfoQuery, LibraryInfo>
{
    private readonly ILibraryResolver _resolver;

    public GetLibraryInfoQueryHandler(ILibraryResolver resolver)
    {
        _resolver = resolver;
    }

    public Task<Result<LibraryInfo>> Handle(GetLibraryInfoQuery request, CancellationToken cancellationToken)
    {
        var path = _resolver.ResolveLibraryPath(request.Library);
        if (path is null)
        {
            return Task.FromResult(Result.Failure<LibraryInfo>(LibraryErrors.LibraryNotFound(request.Library)));
        }

        var description = OntologyMetadataReader.ReadDescriptionFromPath(path);
        return Task.FromResult(Result.Success(new LibraryInfo(
            Name: request.Library,
            Path: path,
            Description: description,
            IsReadOnly: SystemLibraries.IsReadOnly(request.Library))));
    }
}
