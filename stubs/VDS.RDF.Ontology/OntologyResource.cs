// Stand-in for dotNetRdf.Ontology's OntologyResource (see VDS.RDF.Ontology.csproj): a view of one
// resource of a graph. Reads go to the graph each time; adds assert triples in it.
namespace VDS.RDF.Ontology;

public class OntologyResource
{
    protected readonly IGraph _graph;

    public OntologyResource(INode resource, IGraph graph)
    {
        Resource = resource ?? throw new ArgumentNullException(nameof(resource));
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
    }

    /// <summary>The node this view is about.</summary>
    public INode Resource { get; }

    /// <summary>The <c>rdfs:label</c> literals of the resource.</summary>
    public IEnumerable<ILiteralNode> Label => Objects(OntologyHelper.PropertyLabel).OfType<ILiteralNode>();

    /// <summary>The <c>rdfs:comment</c> literals of the resource.</summary>
    public IEnumerable<ILiteralNode> Comment => Objects(OntologyHelper.PropertyComment).OfType<ILiteralNode>();

    public bool AddLabel(string label) =>
        Assert(OntologyHelper.PropertyLabel, _graph.CreateLiteralNode(label));

    public bool AddComment(string comment) =>
        Assert(OntologyHelper.PropertyComment, _graph.CreateLiteralNode(comment));

    public bool AddType(Uri type) => Assert(OntologyHelper.PropertyType, _graph.CreateUriNode(type));

    public bool AddType(INode type) => Assert(OntologyHelper.PropertyType, type);

    public bool AddType(OntologyResource type) => AddType(type.Resource);

    protected IEnumerable<INode> Objects(string predicateUri) =>
        _graph.GetTriplesWithSubjectPredicate(Resource, _graph.CreateUriNode(new Uri(predicateUri)))
            .Select(t => t.Object)
            .ToList();

    protected IEnumerable<INode> Subjects(string predicateUri) =>
        _graph.GetTriplesWithPredicateObject(_graph.CreateUriNode(new Uri(predicateUri)), Resource)
            .Select(t => t.Subject)
            .ToList();

    protected bool Assert(string predicateUri, INode obj) =>
        _graph.Assert(new Triple(Resource, _graph.CreateUriNode(new Uri(predicateUri)), obj));

    /// <summary>
    /// Breadth-first closure over one step function: direct results first, each node once, the
    /// start node never.
    /// </summary>
    protected IEnumerable<INode> Closure(Func<INode, IEnumerable<INode>> step)
    {
        var seen = new HashSet<INode> { Resource };
        var queue = new Queue<INode>(new[] { Resource });
        var result = new List<INode>();
        while (queue.Count > 0)
        {
            foreach (var next in step(queue.Dequeue()))
            {
                if (seen.Add(next))
                {
                    result.Add(next);
                    queue.Enqueue(next);
                }
            }
        }

        return result;
    }

    protected IEnumerable<INode> ObjectsOf(INode subject, string predicateUri) =>
        _graph.GetTriplesWithSubjectPredicate(subject, _graph.CreateUriNode(new Uri(predicateUri))).Select(t => t.Object);

    protected IEnumerable<INode> SubjectsOf(INode obj, string predicateUri) =>
        _graph.GetTriplesWithPredicateObject(_graph.CreateUriNode(new Uri(predicateUri)), obj).Select(t => t.Subject);

    public override string ToString() => Resource.ToString();
}
