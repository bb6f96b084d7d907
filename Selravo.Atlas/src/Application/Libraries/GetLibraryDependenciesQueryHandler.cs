/*
 * Lists the libraries a given library imports. It reads dependency names from the library's
 * resolved file and keeps only names that are not system libraries, are not the library itself,
 * and still resolve.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Libraries;

internal sealed class GetLibraryDependenciesQueryHandler
    : IQueryHandler<GetLibraryDependenciesQuery, IReadOnlyList<string>>
{
    private readonly ILibraryResolver _resolver;

    public GetLibraryDependenciesQueryHandler(ILibraryResolver resolver)
    {
        _resolver = resolver;
    }

    public Task<Result<IReadOnlyList<string>>> Handle(
        GetLibraryDependenciesQuery request,
        CancellationToken cancellationToken)
    {
        var resolvedPath = _resolver.ResolveLibraryPath(request.Library);
        // An unresolvable name fails with LibraryNotFound rather than returning an empty list.
        if (resolvedPath is null)
        {
            return Task.FromResult(Result.Failure<IReadOnlyList<string>>(
                LibraryErrors.LibraryNotFound(request.Library)));
        }

        // Example: if library a reads [s, a, b, gone], where s is a system library and gone no
        // longer resolves, the result is [b].
        var dependencies = OntologyMetadataReader.ReadDependencyNamesFromPath(resolvedPath)
            .Where(name => !SystemLibraries.IsReadOnly(name))
            // Exclude the target name and names that no longer resolve
            .Where(name => !string.Equals(name, request.Library, StringComparison.OrdinalIgnoreCase))
            .Where(name => _resolver.ResolveLibraryPath(name) is not null)
            .ToList();

        // All the work is synchronous, so the result is wrapped in an already completed task.
        return Task.FromResult(Result.Success<IReadOnlyList<string>>(dependencies));
    }
}
