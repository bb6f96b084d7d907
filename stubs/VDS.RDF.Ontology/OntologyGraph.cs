// Stand-in for dotNetRdf.Ontology's OntologyGraph (see VDS.RDF.Ontology.csproj): a Graph with
// ontology views over its resources. Only the members Selravo.Atlas calls.
namespace VDS.RDF.Ontology;

/// <summary>A <see cref="Graph"/> that hands out ontology views of its resources.</summary>
public class OntologyGraph : Graph
{
    public OntologyResource CreateOntologyResource(Uri resource) => new(CreateUriNode(resource), this);

    public OntologyResource CreateOntologyResource(INode resource) => new(resource, this);

    public OntologyClass CreateOntologyClass(Uri resource) => new(CreateUriNode(resource), this);

    public OntologyClass CreateOntologyClass(INode resource) => new(resource, this);

    public OntologyProperty CreateOntologyProperty(Uri resource) => new(CreateUriNode(resource), this);

    public OntologyProperty CreateOntologyProperty(INode resource) => new(resource, this);

    /// <summary>Every resource typed <c>owl:ObjectProperty</c>.</summary>
    public IEnumerable<OntologyProperty> OwlObjectProperties => PropertiesOfType(OntologyHelper.OwlObjectProperty);

    /// <summary>Every resource typed <c>owl:DatatypeProperty</c>.</summary>
    public IEnumerable<OntologyProperty> OwlDatatypeProperties => PropertiesOfType(OntologyHelper.OwlDatatypeProperty);

    private IEnumerable<OntologyProperty> PropertiesOfType(string typeUri)
    {
        var rdfType = CreateUriNode(new Uri(OntologyHelper.PropertyType));
        var type = CreateUriNode(new Uri(typeUri));
        return GetTriplesWithPredicateObject(rdfType, type)
            .Select(t => t.Subject)
            .Distinct()
            .Select(s => new OntologyProperty(s, this))
            .ToList();
    }
}
