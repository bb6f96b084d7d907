// Stand-in for dotNetRdf.Ontology's OntologyProperty (see VDS.RDF.Ontology.csproj).
namespace VDS.RDF.Ontology;

public class OntologyProperty : OntologyResource
{
    public OntologyProperty(INode resource, IGraph graph) : base(resource, graph)
    {
    }

    /// <summary>The <c>rdfs:range</c> classes.</summary>
    public IEnumerable<OntologyClass> Ranges =>
        Objects(OntologyHelper.PropertyRange).Select(n => new OntologyClass(n, _graph));

    /// <summary>The <c>rdfs:domain</c> classes.</summary>
    public IEnumerable<OntologyClass> Domains =>
        Objects(OntologyHelper.PropertyDomain).Select(n => new OntologyClass(n, _graph));

    /// <summary>Direct <c>rdfs:subPropertyOf</c> parents.</summary>
    public IEnumerable<OntologyProperty> DirectSuperProperties =>
        Objects(OntologyHelper.PropertySubPropertyOf).Select(n => new OntologyProperty(n, _graph));

    public bool AddRange(OntologyClass range) => Assert(OntologyHelper.PropertyRange, range.Resource);

    public bool AddRange(Uri range) => Assert(OntologyHelper.PropertyRange, _graph.CreateUriNode(range));

    public bool AddSuperProperty(Uri superProperty) =>
        Assert(OntologyHelper.PropertySubPropertyOf, _graph.CreateUriNode(superProperty));

    public bool AddDomain(OntologyClass domain) => Assert(OntologyHelper.PropertyDomain, domain.Resource);
}
