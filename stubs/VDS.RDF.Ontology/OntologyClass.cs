// Stand-in for dotNetRdf.Ontology's OntologyClass (see VDS.RDF.Ontology.csproj).
namespace VDS.RDF.Ontology;

public class OntologyClass : OntologyResource
{
    public OntologyClass(INode resource, IGraph graph) : base(resource, graph)
    {
    }

    /// <summary>Direct <c>rdfs:subClassOf</c> parents.</summary>
    public IEnumerable<OntologyClass> DirectSuperClasses =>
        Objects(OntologyHelper.PropertySubClassOf).Select(n => new OntologyClass(n, _graph));

    /// <summary>All super-classes, direct and indirect (direct first).</summary>
    public IEnumerable<OntologyClass> SuperClasses =>
        Closure(n => ObjectsOf(n, OntologyHelper.PropertySubClassOf)).Select(n => new OntologyClass(n, _graph));

    /// <summary>Direct sub-classes.</summary>
    public IEnumerable<OntologyClass> DirectSubClasses =>
        Subjects(OntologyHelper.PropertySubClassOf).Select(n => new OntologyClass(n, _graph));

    /// <summary>All sub-classes, direct and indirect (direct first).</summary>
    public IEnumerable<OntologyClass> SubClasses =>
        Closure(n => SubjectsOf(n, OntologyHelper.PropertySubClassOf)).Select(n => new OntologyClass(n, _graph));

    public bool AddSuperClass(OntologyClass superClass) => Assert(OntologyHelper.PropertySubClassOf, superClass.Resource);

    public bool AddSuperClass(Uri superClass) => Assert(OntologyHelper.PropertySubClassOf, _graph.CreateUriNode(superClass));
}
