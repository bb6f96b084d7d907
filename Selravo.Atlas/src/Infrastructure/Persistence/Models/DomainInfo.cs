namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Summary of a discovered Domain under a GraphStore. Returned by <see cref="IDomainRegistry.List"/>.
/// </summary>
/// <param name="Name">Domain name (the directory under <c>{Root}/{GraphStore}/Domains/</c>).</param>
/// <param name="Path">Absolute filesystem path to the Domain directory.</param>
/// <param name="HasOntology">True when <c>{Domain}/Ontology/Domain.Created.jsonld</c> exists on disk.</param>
/// <param name="Description">
/// Optional human-readable description, lifted from <c>Ontology/Nodes/Domain.jsonld#Description</c>.
/// Null when the ontology file is absent, malformed, or carries no description block.
/// </param>
public record DomainInfo(string Name, string Path, bool HasOntology, string? Description = null);
