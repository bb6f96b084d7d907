// Stand-in for dotNetRdf.Ontology's OntologyHelper (see VDS.RDF.Ontology.csproj): the vocabulary
// URIs the ontology views use.
namespace VDS.RDF.Ontology;

public static class OntologyHelper
{
    public const string PropertyType = "http://www.w3.org/1999/02/22-rdf-syntax-ns#type";
    public const string PropertyLabel = "http://www.w3.org/2000/01/rdf-schema#label";
    public const string PropertyComment = "http://www.w3.org/2000/01/rdf-schema#comment";
    public const string PropertySubClassOf = "http://www.w3.org/2000/01/rdf-schema#subClassOf";
    public const string PropertySubPropertyOf = "http://www.w3.org/2000/01/rdf-schema#subPropertyOf";
    public const string PropertyRange = "http://www.w3.org/2000/01/rdf-schema#range";
    public const string PropertyDomain = "http://www.w3.org/2000/01/rdf-schema#domain";
    public const string OwlObjectProperty = "http://www.w3.org/2002/07/owl#ObjectProperty";
    public const string OwlDatatypeProperty = "http://www.w3.org/2002/07/owl#DatatypeProperty";
}
