/*
 * Factory methods for the domain and library Error values. Each one pairs a stable code with an
 * ErrorType that sets the failure category. The overloads that take a branch only mention it when
 * it is non-null; otherwise they return the branch-less message.
 */
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Domains;

public static class DomainErrors
{
    /// <summary>
    /// This is the same code string that the create handler writes as a literal in its validation
    /// errors.
    /// </summary>
    public const string InvalidName = "Domain.InvalidName";

    public static Error DomainNotFound(string domain) =>
        new("Domain.NotFound", $"Domain '{domain}' not found", ErrorType.NotFound);

    public static Error DomainNotFound(string domain, string? branch) =>
        branch is not null
            ? new Error("Domain.NotFound", $"Domain '{domain}' not found on branch '{branch}'", ErrorType.NotFound)
            : DomainNotFound(domain);

    public static Error DomainNoOntology(string domain) =>
        new("Domain.NoOntology", $"Domain '{domain}' has no ontology.jsonld", ErrorType.NotFound);

    public static Error LibraryNotFound(string library) =>
        new("Library.NotFound", $"Library '{library}' not found", ErrorType.NotFound);

    public static Error LibraryNotFound(string library, string? branch) =>
        branch is not null
            ? new Error("Library.NotFound", $"Library '{library}' not found on branch '{branch}'", ErrorType.NotFound)
            : LibraryNotFound(library);

    public static Error DomainAlreadyExists(string domain, string? branch) =>
        branch is not null
            ? new Error("Domain.AlreadyExists", $"Domain '{domain}' already exists on branch '{branch}'", ErrorType.Conflict)
            : new Error("Domain.AlreadyExists", $"Domain '{domain}' already exists", ErrorType.Conflict);

    public static Error ImportAlreadyExists(string library) =>
        new("Import.AlreadyExists", $"Library '{library}' already imported", ErrorType.Conflict);

    /// <summary>
    /// A count of 1 reads "referenced by 1 domain.", and 3 reads "referenced by 3 domains.". A
    /// count of 0 also takes the plural wording.
    /// </summary>
    public static Error DomainHasDependents(string domain, int domainCount) =>
        new("Domain.HasDependents",
            $"Cannot delete '{domain}' — it is referenced by {domainCount} {(domainCount == 1 ? "domain" : "domains")}.",
            ErrorType.Conflict);
}
