namespace Selravo.Atlas.Presentation.API.V1;

/// <summary>Commit history page.</summary>
public sealed record V1CommitsPage(
    IReadOnlyList<V1CommitSummary> Commits,
    string? NextCursor);

/// <summary>A domain entry in the domain summary.</summary>
public sealed record V1DomainSummary(
    string Name,
    bool HasOntology,
    string? Description);

/// <summary>Result of creating a domain.</summary>
public sealed record V1DomainCreatedResponse(string Name, bool HasOntology);

/// <summary>Result of updating a domain description.</summary>
public sealed record V1DescriptionUpdatedResponse(string Name, string Description);
