using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Libraries;

/// <summary>
/// Common error definitions for library operations.
/// </summary>
public static class LibraryErrors
{
    /// <summary>
    /// The error code is shared with the branch overload, so callers can match on it whichever form
    /// is used.
    /// </summary>
    public static Error LibraryNotFound(string library) =>
        new("Library.NotFound", $"Library '{library}' not found", ErrorType.NotFound);

    /// <summary>Overload that names the branch the entity was not found on.</summary>
    public static Error LibraryNotFound(string library, string? branch) =>
        branch is null
            ? LibraryNotFound(library)
            : new Error("Library.NotFound", $"Library '{library}' not found on branch '{branch}'", ErrorType.NotFound);

    public static Error LibraryAlreadyExists(string library) =>
        new("Library.AlreadyExists", $"Library '{library}' already exists", ErrorType.Conflict);

    /// <summary>Overload that names the branch the clash is on.</summary>
    public static Error LibraryAlreadyExists(string library, string? branch) =>
        branch is null
            ? LibraryAlreadyExists(library)
            : new Error("Library.AlreadyExists", $"Library '{library}' already exists on branch '{branch}'", ErrorType.Conflict);

    /// <summary>
    /// Shared single instance, since the message takes no arguments.
    /// </summary>
    public static readonly Error LibraryInvalidName =
        new("Library.InvalidName", "Library name cannot be empty", ErrorType.Validation);

    /// <summary>
    /// Forbidden rather than Validation: the request is well formed but the target may never be
    /// modified.
    /// </summary>
    public static Error LibraryReadOnly(string library) =>
        new("Library.ReadOnly", $"Library '{library}' is a read-only system library and cannot be modified", ErrorType.Forbidden);

    public static Error SelfImport(string library) =>
        new("Library.SelfImport", $"Library '{library}' cannot import itself", ErrorType.Validation);

    /// <summary>The import target is already declared by this library.</summary>
    public static Error ImportAlreadyExists(string library, string import) =>
        new("Library.ImportAlreadyExists", $"Library '{library}' already imports '{import}'", ErrorType.Conflict);

    /// <summary>The library does not declare the given import.</summary>
    public static Error ImportNotFound(string library, string import) =>
        new("Library.ImportNotFound", $"Library '{library}' does not import '{import}'", ErrorType.NotFound);

    /// <summary>
    /// The import would close a cycle: <c>path</c> is the import chain that is reported as the cycle.
    /// </summary>
    public static Error ImportCycle(string library, string import, IReadOnlyList<string> path) =>
        new("Library.ImportCycle",
            $"Importing '{import}' into '{library}' would create an import cycle: {string.Join(" -> ", path)}",
            ErrorType.Conflict);

    /// <summary>
    /// The import target is still referenced by this library, so the import cannot be removed.
    /// </summary>
    public static Error ImportInUse(string library, string import, int referenceCount) =>
        new("Library.ImportInUse",
            $"Library '{library}' still references '{import}' in {referenceCount} {(referenceCount == 1 ? "place" : "places")}; detach those references before removing the import",
            ErrorType.Conflict);

    /// <summary>
    /// A reference points at a class owned by <paramref name="owningLibrary"/>, which
    /// <paramref name="scope"/> does not import. The message names the fix.
    /// </summary>
    public static Error MissingImport(string scope, string referencedUri, string owningLibrary, string role) =>
        new("Library.MissingImport",
            $"{role} '{referencedUri}' belongs to library '{owningLibrary}', which '{scope}' does not " +
            $"import. Import '{owningLibrary}' first (AddLibraryImport for a library, AddDomainImport " +
            $"for a domain), then retry.",
            ErrorType.Validation);

    /// <summary>A reference that is not a class declared in the imported library.</summary>
    public static Error UnresolvedImportedReference(string scope, string referencedUri, string owningLibrary, string role) =>
        new("Library.UnresolvedReference",
            $"{role} '{referencedUri}' is not a class declared in imported library '{owningLibrary}' " +
            $"(referenced from '{scope}'). Check the local name.",
            ErrorType.Validation);

    /// <summary>Deleting a library that other entities still import; names the counts so the caller can clean up.</summary>
    public static Error LibraryHasDependents(string library, int libraryCount, int domainCount) =>
        new("Library.HasDependents",
            $"Cannot delete '{library}' — it is referenced by {Describe(libraryCount, domainCount)}.",
            ErrorType.Conflict);

    /// <summary>
    /// Zero counts are left out: (2, 0) gives "2 libraries", (1, 3) gives "1 library and 3
    /// domains".
    /// </summary>
    private static string Describe(int libraryCount, int domainCount)
    {
        var parts = new List<string>(2);
        if (libraryCount > 0)
        {
            parts.Add($"{libraryCount} {(libraryCount == 1 ? "library" : "libraries")}");
        }
        if (domainCount > 0)
        {
            parts.Add($"{domainCount} {(domainCount == 1 ? "domain" : "domains")}");
        }
        // When both counts are zero the text still reads as a sentence, "referenced by 0
        // entities".
        return parts.Count == 0 ? "0 entities" : string.Join(" and ", parts);
    }
}
