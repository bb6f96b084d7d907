namespace Selravo.Atlas.Infrastructure.Views;

/// <summary>A saved view: a named Cypher query within a domain.</summary>
public sealed record ViewRecord(
    Guid Id,
    string Domain,
    string Name,
    string Cypher,
    DateTime CreatedAt,
    DateTime UpdatedAt);
