namespace Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;

/// <summary>
/// Phase a validation rule belongs to.
/// </summary>
public enum ValidationPhase
{
    /// <summary>
    /// Format phases check structure and semantic phases check meaning, each for ontologies and for
    /// instances.
    /// </summary>
    OntologyFormat,
    OntologySemantic,
    InstanceFormat,
    InstanceSemantic
}
