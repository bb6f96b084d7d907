namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Plain settings holder; none of the paths is checked or normalized here, so consumers must handle
/// null or missing values.
/// </summary>
public class AtlasPersistenceOptions
{
    /// <summary>
    /// Path to the Atlas ontology namespace file (.jsonld)
    /// </summary>
    public string OntologyPath { get; set; }

    /// <summary>
    /// Path where runtime ontology changes will be saved
    /// </summary>
    public string SavePath { get; set; }

    /// <summary>
    /// Path to the domains/ directory containing domain-specific ontologies
    /// </summary>
    public string DomainsRootPath { get; set; }
}
