/*
 * Checks reference URIs of the form urn:atlas:ontology:owner:name whose owner segment is not the
 * current scope, and returns a library error when the URI is not a known class. The enumerable
 * overload stops at the first error and loads the class-URI set from the store at most once for
 * all URIs.
 */
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Application.Libraries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

// Rejects a create or update that points at an entity of a library Scope does not import.
internal static class CrossLibraryReferenceGuard
{
    public static Error? Check(IOntologyStore ontology, string scope, IEnumerable<string> resolvedUris, string role, HashSet<string>? classUris = null)
    {
        foreach (var uri in resolvedUris)
        {
            // classUris is passed by ref, so a set loaded while checking one URI is reused for the
            // next instead of being queried again.
            var problem = Check(ontology, scope, uri, role, ref classUris);
            if (problem != null)
                return problem;
        }

        return null;
    }

    public static Error? Check(IOntologyStore ontology, string scope, string resolvedUri, string role, HashSet<string>? classUris = null)
        => Check(ontology, scope, resolvedUri, role, ref classUris);

    private static Error? Check(IOntologyStore ontology, string scope, string resolvedUri, string role, ref HashSet<string>? classUris)
    {
        if (string.IsNullOrEmpty(resolvedUri))
            return null;

        const string prefix = "urn:atlas:ontology:";
        if (!resolvedUri.StartsWith(prefix, StringComparison.Ordinal))
            return null;

        var rest = resolvedUri[prefix.Length..];
        // The last colon splits the owner from the local name: for
        // "urn:atlas:ontology:lib.core:Pump" the owner is "lib.core". A rest with no colon, or
        // with its only colon first, has no owner and passes.
        var sep = rest.LastIndexOf(':');
        if (sep <= 0)
            return null;

        var owner = rest[..sep];
        if (string.Equals(owner, scope, StringComparison.OrdinalIgnoreCase))
            return null;

        classUris ??= ontology.GetAllClassUris().ToHashSet(StringComparer.Ordinal);
        if (classUris.Contains(resolvedUri))
            return null;

        var ownerPrefix = prefix + owner + ":";
        // Only an exact match in the class set passes. An owner with no class or property under
        // its prefix gets MissingImport; an owner that has some gets UnresolvedImportedReference.
        var resolves = classUris.Any(u => u.StartsWith(ownerPrefix, StringComparison.Ordinal))
            || ontology.GetProperties().Any(p => p.Uri.StartsWith(ownerPrefix, StringComparison.Ordinal));

        if (!resolves)
            return LibraryErrors.MissingImport(scope, resolvedUri, owner, role);

        return LibraryErrors.UnresolvedImportedReference(scope, resolvedUri, owner, role);
    }
}
