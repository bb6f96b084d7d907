using System.Globalization;
using VDS.RDF;
using VDS.RDF.Ontology;

namespace Selravo.Atlas.Infrastructure.Persistence;

public partial class OntologyStore : IOntologyStore
{
    /// <summary>Walks subClassOf edges transitively from <paramref name="uri"/>, including the node itself, and reports whether it reaches <paramref name="ancestorUri"/>.</summary>
    private bool IsSubClassOfTransitive(string uri, string ancestorUri)
    {
        // Equal URIs count as a match, so a class is reported as a subclass of itself.
        if (string.Equals(uri, ancestorUri, StringComparison.Ordinal))
            return true;

        // The start node is seeded as visited so a subClassOf cycle back to it is not re-queued.
        // The visited set keeps the breadth-first walk finite on any cyclic hierarchy.
        var visited = new HashSet<string>(StringComparer.Ordinal) { uri };
        var queue = new Queue<string>();
        queue.Enqueue(uri);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var superClass in GetDirectSuperClasses(current))
            {
                // The ancestor is checked as soon as an edge reaches it, so the search stops
                // without first enqueueing or expanding that node.
                if (string.Equals(superClass, ancestorUri, StringComparison.Ordinal))
                    return true;
                if (visited.Add(superClass))
                    queue.Enqueue(superClass);
            }
        }

        return false;
    }

    // ----------------------------------------------------------------
    // Low-level triple helpers
    // ----------------------------------------------------------------

    /// <summary>Returns URIs of subjects that are rdf:type <typeUri>.</summary>
    private IEnumerable<string> GetSubjectUrisByType(string typeUri)
    {
        var rdfType = _graph.CreateUriNode(new Uri(RdfType));
        var typeNode = _graph.CreateUriNode(new Uri(typeUri));
        // Blank-node subjects are filtered out, so anonymous individuals of the type are never
        // returned.
        return _graph.GetTriplesWithPredicateObject(rdfType, typeNode)
            .Select(t => t.Subject)
            .OfType<IUriNode>()
            .Select(n => n.Uri.ToString());
    }

    /// <summary>Gets the first literal value for <predicateUri> on <subjectUri>, or null.</summary>
    private string? GetLiteralValue(string subjectUri, string predicateUri)
    {
        var subjectNode = _graph.CreateUriNode(new Uri(subjectUri));
        var predicateNode = _graph.CreateUriNode(new Uri(predicateUri));
        return _graph.GetTriplesWithSubjectPredicate(subjectNode, predicateNode)
            .Select(t => t.Object)
            .OfType<ILiteralNode>()
            .FirstOrDefault()?.Value;
    }

    /// <summary>Reads the first IUriNode object of <predicateUri> on <subject>, or null.</summary>
    private string? ReadUriValue(INode subject, string predicateUri)
    {
        // The Read* variants take an existing node, so they also work for blank-node subjects. The
        // Get* variants build a URI node from a string.
        return _graph.GetTriplesWithSubjectPredicate(subject, _graph.CreateUriNode(new Uri(predicateUri)))
            .Select(t => t.Object)
            .OfType<IUriNode>()
            .FirstOrDefault()?.Uri.ToString();
    }

    /// <summary>Reads all IUriNode objects of <predicateUri> on <subject>.</summary>
    private IEnumerable<string> ReadUriValues(INode subject, string predicateUri)
    {
        return _graph.GetTriplesWithSubjectPredicate(subject, _graph.CreateUriNode(new Uri(predicateUri)))
            .Select(t => t.Object)
            .OfType<IUriNode>()
            .Select(n => n.Uri.ToString());
    }

    /// <summary>Reads the first literal object of <predicateUri> on <subject>, or null.</summary>
    private string? ReadLiteralValue(INode subject, string predicateUri)
    {
        return _graph.GetTriplesWithSubjectPredicate(subject, _graph.CreateUriNode(new Uri(predicateUri)))
            .Select(t => t.Object)
            .OfType<ILiteralNode>()
            .FirstOrDefault()?.Value;
    }

    /// <summary>
    /// Gets the first URI object for a given predicate from a given subject URI.
    /// </summary>
    private string? GetUriValue(string subjectUri, string predicateUri)
    {
        var subjectNode = _graph.CreateUriNode(new Uri(subjectUri));
        var predicateNode = _graph.CreateUriNode(new Uri(predicateUri));
        return _graph.GetTriplesWithSubjectPredicate(subjectNode, predicateNode)
            .Select(t => t.Object)
            .OfType<IUriNode>()
            .FirstOrDefault()?.Uri.ToString();
    }

    /// <summary>
    /// Returns all URI objects for a given predicate from a given subject URI.
    /// </summary>
    private IEnumerable<string> GetObjectUris(string subjectUri, string predicateUri)
    {
        var subjectNode = _graph.CreateUriNode(new Uri(subjectUri));
        var predicateNode = _graph.CreateUriNode(new Uri(predicateUri));
        return _graph.GetTriplesWithSubjectPredicate(subjectNode, predicateNode)
            .Select(t => t.Object)
            .OfType<IUriNode>()
            .Select(n => n.Uri.ToString());
    }

    /// <summary>Gets the first object node for a given predicate from a given subject URI (or null).</summary>
    private INode? GetObjectNode(string subjectUri, string predicateUri)
    {
        var subjectNode = _graph.CreateUriNode(new Uri(subjectUri));
        var predicateNode = _graph.CreateUriNode(new Uri(predicateUri));
        return _graph.GetTriplesWithSubjectPredicate(subjectNode, predicateNode)
            .Select(t => t.Object)
            .FirstOrDefault();
    }

    /// <summary>
    /// Gets the subject URI for a triple <?subject predicateUri objectUri>.
    /// </summary>
    private string? GetSubjectByPredicateObject(string predicateUri, string objectUri)
    {
        var predicateNode = _graph.CreateUriNode(new Uri(predicateUri));
        var objectNode = _graph.CreateUriNode(new Uri(objectUri));
        return _graph.GetTriplesWithPredicateObject(predicateNode, objectNode)
            .Select(t => t.Subject)
            .OfType<IUriNode>()
            .FirstOrDefault()?.Uri.ToString();
    }

    private bool HasType(string subjectUri, string typeUri)
    {
        var subjectNode = _graph.CreateUriNode(new Uri(subjectUri));
        var rdfType = _graph.CreateUriNode(new Uri(RdfType));
        var typeNode = _graph.CreateUriNode(new Uri(typeUri));
        // Node equality is used, so the type must match the full URI exactly.
        return _graph.GetTriplesWithSubjectPredicate(subjectNode, rdfType)
            .Any(t => t.Object.Equals(typeNode));
    }

    // ----------------------------------------------------------------
    // OWL class-expression traversal
    // ----------------------------------------------------------------

    /// <summary>
    /// Walks the subclass OWL restrictions reachable from <paramref name="subject"/>
    /// and returns a flat <c>field-local-name → allValuesFrom IRI</c> map (last-wins).
    /// Silently skips anything outside the supported bounded list.
    /// </summary>
    private IReadOnlyDictionary<string, string> ReadFieldRestrictions(INode subject)
    {
        // The enum overrides are discarded here. Callers that need enum type hints must use the
        // overload with the out parameter.
        return ReadFieldRestrictions(subject, out _);
    }

    // Same walk, but additionally resolves the vocab:enumType IRI asserted over each
    // enum field's restriction blank node (keyed by the same field name as the
    // allValuesFrom drilldown key).
    private IReadOnlyDictionary<string, string> ReadFieldRestrictions(INode subject, out Dictionary<string, string> enumOverrides)
    {
        var rdfsSubClassOf = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        enumOverrides = new Dictionary<string, string>(StringComparer.Ordinal);

        var superClassNodes = _graph.GetTriplesWithSubjectPredicate(subject, rdfsSubClassOf)
            .Select(t => t.Object);
        foreach (var node in superClassNodes)
        {
            // Each direct superclass expression starts at the top level with an empty prefix. Its
            // keys share one result map, so overlapping keys across superclasses follow last-wins.
            CollectRestriction(node, prefix: string.Empty, result, enumOverrides);
        }

        return result;
    }

    #region CollectRestriction — nested-alias drilldown recursion

    /// <summary>
    /// Visits one expression node: blank-node restrictions are interpreted (leaf or
    /// nested alias), the bounded intersection decomposition spreads an
    /// owl:intersectionOf into its operands, non-blank nodes are ignored.
    /// </summary>
    private void CollectRestriction(INode node, string prefix, IDictionary<string, string> sink,
        IDictionary<string, string>? enumSink = null)
    {
        // Named classes are skipped, so only anonymous class expressions contribute fields.
        // Inherited restrictions of a named superclass are not followed here.
        if (node is not IBlankNode bNode) return;

        var onPropertyUri = _graph.CreateUriNode(new Uri(OwlOnProperty));
        var allValuesFromUri = _graph.CreateUriNode(new Uri(OwlAllValuesFrom));
        var intersectionOfUri = _graph.CreateUriNode(new Uri(OwlIntersectionOf));

        // Intersection — the bounded decomposition point: walk
        // rdf:first/rdf:rest and recursively collect each operand.
        var intersectionHead = _graph.GetTriplesWithSubjectPredicate(bNode, intersectionOfUri)
            .Select(t => t.Object).FirstOrDefault();
        // An intersection node is decomposed and never also treated as a restriction. Any
        // owl:onProperty on the same blank node is ignored because of the return below.
        if (intersectionHead != null)
        {
            foreach (var operand in TraverseRdfListNodes(intersectionHead))
                CollectRestriction(operand, prefix, sink, enumSink);
            return;
        }

        var onPropertyNode = _graph.GetTriplesWithSubjectPredicate(bNode, onPropertyUri)
            .Select(t => t.Object).OfType<IUriNode>().FirstOrDefault();
        if (onPropertyNode == null) return;

        // Only the local name of the property is kept, so two properties that differ only in
        // namespace collapse onto one key. The later one visited overwrites the earlier.
        var fieldLocalName = LocalName(onPropertyNode.Uri.ToString());
        // Nested aliases accumulate dotted keys: a restriction on "position" whose allValuesFrom
        // is another restriction on "x" yields the key "position.x". An empty prefix marks the top
        // level, so no leading dot is added.
        var key = prefix.Length == 0 ? fieldLocalName : prefix + "." + fieldLocalName;

        // Leaf restriction — named-class target.
        var allValuesFrom = _graph.GetTriplesWithSubjectPredicate(bNode, allValuesFromUri)
            .Select(t => t.Object).FirstOrDefault();
        // Only a URI target counts as a leaf. A literal or missing allValuesFrom leaves the field
        // unrecorded.
        if (allValuesFrom is IUriNode valueTypeNode)
        {
            // This is last-wins. A later superclass or operand asserting the same key replaces the
            // earlier type.
            sink[key] = valueTypeNode.Uri.ToString();

            // An enum restriction also carries a vocab:enumType IRI beside this
            // allValuesFrom; surface it under the same key.
            if (enumSink != null)
            {
                var enumTypeUri = _graph.CreateUriNode(new Uri("urn:atlas:vocab:enumType"));
                var enumTypeNode = _graph.GetTriplesWithSubjectPredicate(bNode, enumTypeUri)
                    .Select(t => t.Object).OfType<IUriNode>().FirstOrDefault();
                // The enum map only gains keys that are also present in the main map, because this
                // is reached only after the leaf assignment above.
                if (enumTypeNode != null)
                    enumSink[key] = enumTypeNode.Uri.ToString();
            }
            return;
        }

        // Nested alias — another restriction blank node on the same property: recurse
        // with the accumulated prefix.
        if (allValuesFrom is IBlankNode nested)
        {
            // The recursion goes one blank node deeper per alias level. A cycle of blank nodes
            // pointing back through allValuesFrom would not terminate, since no visited set is
            // kept.
            CollectRestriction(nested, key, sink, enumSink);
        }
    }

    /// <summary>Decomposes an RDF list, visiting each item as an anonymous node (the generalisation of <see cref="TraverseRdfList"/>).</summary>
    private IEnumerable<INode> TraverseRdfListNodes(INode listHead)
    {
        var firstPredicate = _graph.CreateUriNode(new Uri(RdfFirst));
        var restPredicate = _graph.CreateUriNode(new Uri(RdfRest));
        var nilNode = _graph.CreateUriNode(new Uri(RdfNil));

        INode? current = listHead;
        // The loop stops at rdf:nil or at a node with no rdf:rest, so a truncated list ends early
        // instead of throwing. A cyclic rdf:rest chain would never end.
        while (current != null && !current.Equals(nilNode))
        {
            var item = _graph.GetTriplesWithSubjectPredicate(current, firstPredicate)
                .Select(t => t.Object).FirstOrDefault();
            // Items of any node kind are yielded, including blank nodes and literals.
            // TraverseRdfList yields only URI items.
            if (item != null) yield return item;

            current = _graph.GetTriplesWithSubjectPredicate(current, restPredicate)
                .Select(t => t.Object).FirstOrDefault();
        }
    }
    #endregion CollectRestriction — nested-alias drilldown recursion


    #region RDF list traversal

    /// <summary>
    /// Walks an RDF list (rdf:first/rdf:rest/rdf:nil), returning each element's URI.
    /// Returns empty if listHead is null or is rdf:nil directly.
    /// </summary>
    private IEnumerable<string> TraverseRdfList(INode listHead)
    {
        var firstPredicate = _graph.CreateUriNode(new Uri(RdfFirst));
        var restPredicate = _graph.CreateUriNode(new Uri(RdfRest));
        var nilNode = _graph.CreateUriNode(new Uri(RdfNil));

        INode? current = listHead;
        while (current != null && !current.Equals(nilNode))
        {
            var itemNode = _graph.GetTriplesWithSubjectPredicate(current, firstPredicate)
                .Select(t => t.Object)
                .OfType<IUriNode>()
                .FirstOrDefault()?.Uri.ToString();

            // Non-URI items are dropped silently, so the returned count can be smaller than the
            // list length.
            if (itemNode != null)
                yield return itemNode;

            current = _graph.GetTriplesWithSubjectPredicate(current, restPredicate)
                .Select(t => t.Object)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Builds an RDF list from a sequence of nodes, returning the head node.
    /// Returns rdf:nil if the sequence is empty.
    /// </summary>
    private INode BuildRdfListNodes(IEnumerable<INode> nodes)
    {
        // The input is materialised once so the count is known before building. That count decides
        // whether each cell's rdf:rest points to a new cell or to rdf:nil.
        var nodeList = nodes.ToList();
        var nilNode = _graph.CreateUriNode(new Uri(RdfNil));
        // An empty list asserts nothing and is represented by rdf:nil itself, which callers can
        // store directly as the object.
        if (nodeList.Count == 0)
            return nilNode;

        var firstPredicate = _graph.CreateUriNode(new Uri(RdfFirst));
        var restPredicate = _graph.CreateUriNode(new Uri(RdfRest));

        var head = _graph.CreateBlankNode();
        var current = head;

        for (int i = 0; i < nodeList.Count; i++)
        {
            _graph.Assert(new Triple(current, firstPredicate, nodeList[i]));

            // For three nodes this creates three blank cells: cell1 rest cell2, cell2 rest cell3,
            // and cell3 rest rdf:nil.
            if (i < nodeList.Count - 1)
            {
                var next = _graph.CreateBlankNode();
                _graph.Assert(new Triple(current, restPredicate, next));
                current = next;
            }
            else
            {
                _graph.Assert(new Triple(current, restPredicate, nilNode));
            }
        }

        return head;
    }

    /// <summary>
    /// Builds an RDF list from a sequence of URI strings, returning the head node.
    /// Returns rdf:nil if the sequence is empty.
    /// </summary>
    private INode BuildRdfList(IEnumerable<string> uris)
    {
        var uriList = uris.ToList();
        var nilNode = _graph.CreateUriNode(new Uri(RdfNil));
        if (uriList.Count == 0)
            return nilNode;

        var firstPredicate = _graph.CreateUriNode(new Uri(RdfFirst));
        var restPredicate = _graph.CreateUriNode(new Uri(RdfRest));

        var head = _graph.CreateBlankNode();
        var current = head;

        for (int i = 0; i < uriList.Count; i++)
        {
            _graph.Assert(new Triple(current, firstPredicate, _graph.CreateUriNode(new Uri(uriList[i]))));

            if (i < uriList.Count - 1)
            {
                var next = _graph.CreateBlankNode();
                _graph.Assert(new Triple(current, restPredicate, next));
                current = next;
            }
            else
            {
                _graph.Assert(new Triple(current, restPredicate, nilNode));
            }
        }

        return head;
    }

    /// <summary>
    /// Retracts all triples forming an RDF list (rdf:first/rdf:rest) from head to nil.
    /// Optionally also retracts the triples of each item node itself.
    /// </summary>
    private void RetractRdfList(INode listHead, bool retractItems = false)
    {
        var firstPredicate = _graph.CreateUriNode(new Uri(RdfFirst));
        var restPredicate = _graph.CreateUriNode(new Uri(RdfRest));
        var nilNode = _graph.CreateUriNode(new Uri(RdfNil));

        INode? current = listHead;
        while (current != null && !current.Equals(nilNode))
        {
            if (retractItems)
            {
                var itemNode = _graph.GetTriplesWithSubjectPredicate(current, firstPredicate)
                    .Select(t => t.Object)
                    .OfType<IUriNode>()
                    .FirstOrDefault()?.Uri.ToString();

                // This removes only the item's own outgoing triples. Triples elsewhere that point
                // at the item remain.
                if (itemNode != null)
                    RetractBySubjectUri(itemNode);
            }

            // The next cell is read before this cell's triples are retracted, because afterwards
            // the rdf:rest link would no longer be there.
            var nextRef = _graph.GetTriplesWithSubjectPredicate(current, restPredicate)
                .Select(t => t.Object)
                .FirstOrDefault();

            // Retract the rdf:first and rdf:rest triples for this node.
            foreach (var triple in _graph.GetTriplesWithSubject(current).ToList())
            {
                _graph.Retract(triple);
            }

            current = nextRef;
        }
    }
    #endregion

    #region LocalName

    private static string LocalName(string uri)
    {
        var hash = uri.LastIndexOf('#');
        var slash = uri.LastIndexOf('/');
        var colon = uri.LastIndexOf(':');
        var idx = Math.Max(Math.Max(hash, slash), colon);
        // A URI with no separator, or one ending in a separator, is returned whole, so the result
        // is never empty for non-empty input.
        return (idx < 0 || idx >= uri.Length - 1) ? uri : uri.Substring(idx + 1);
    }
    #endregion

    #region Resource/Triple Assertions

    /// <summary>Asserts a triple whose object is a URI.</summary>
    private void AssertUriTriple(string subjectUri, string predicateUri, string objectUri)
    {
        var subject = _graph.CreateUriNode(new Uri(subjectUri));
        var predicate = _graph.CreateUriNode(new Uri(predicateUri));
        var obj = _graph.CreateUriNode(new Uri(objectUri));
        _graph.Assert(new Triple(subject, predicate, obj));
    }

    /// <summary>Asserts a triple whose object is a plain string literal.</summary>
    private void AssertLiteralTriple(string subjectUri, string predicateUri, string literalValue)
    {
        var subject = _graph.CreateUriNode(new Uri(subjectUri));
        var predicate = _graph.CreateUriNode(new Uri(predicateUri));
        var literal = _graph.CreateLiteralNode(literalValue);
        _graph.Assert(new Triple(subject, predicate, literal));
    }

    /// <summary>Asserts a triple whose object is a typed boolean literal (xsd:boolean).</summary>
    private void AssertBooleanTriple(string subjectUri, string predicateUri, bool value)
    {
        var subject = _graph.CreateUriNode(new Uri(subjectUri));
        var predicate = _graph.CreateUriNode(new Uri(predicateUri));
        // Lowercase "true" and "false" are the canonical xsd:boolean forms that bool.Parse accepts
        // when reading back.
        var literal = _graph.CreateLiteralNode(value ? "true" : "false", new Uri(XsdBoolean));
        _graph.Assert(new Triple(subject, predicate, literal));
    }

    /// <summary>Asserts a triple whose object is a typed literal (xsd datatype inferred).</summary>
    private void AssertLiteralValueTriple(string subjectUri, string predicateUri, object value)
    {
        switch (value)
        {
            case bool b:
                AssertBooleanTriple(subjectUri, predicateUri, b);
                break;
            case long l:
                AssertTypedLiteralTriple(subjectUri, predicateUri, l.ToString(CultureInfo.InvariantCulture), XsdLong);
                break;
            case int i:
                // Int values are widened and written as xsd:long. They therefore read back as
                // long, not int.
                AssertTypedLiteralTriple(subjectUri, predicateUri, i.ToString(CultureInfo.InvariantCulture), XsdLong);
                break;
            case double d:
                // The "R" format with the invariant culture keeps the text round-trippable and
                // dot-decimal regardless of the server locale.
                AssertTypedLiteralTriple(subjectUri, predicateUri, d.ToString("R", CultureInfo.InvariantCulture), XsdDouble);
                break;
            case float f:
                // Float is widened to double before formatting, so the stored text is the double's
                // exact value. For example, 0.1f is stored as 0.10000000149011612.
                AssertTypedLiteralTriple(subjectUri, predicateUri, ((double)f).ToString("R", CultureInfo.InvariantCulture), XsdDouble);
                break;
            case string s:
                AssertLiteralTriple(subjectUri, predicateUri, s);
                break;
            default:
                // Unrecognised types become untyped string literals. They read back as string, not
                // as their original type.
                AssertLiteralTriple(subjectUri, predicateUri, Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
                break;
        }
    }

    /// <summary>Asserts a triple whose object is a typed literal with the given datatype.</summary>
    private void AssertTypedLiteralTriple(string subjectUri, string predicateUri, string lexical, string datatypeUri)
    {
        var subject = _graph.CreateUriNode(new Uri(subjectUri));
        var predicate = _graph.CreateUriNode(new Uri(predicateUri));
        var literal = _graph.CreateLiteralNode(lexical, new Uri(datatypeUri));
        _graph.Assert(new Triple(subject, predicate, literal));
    }

    /// <summary>Reads a typed literal value from a triple, inferring the C# type from the xsd datatype.</summary>
    private object? ReadLiteralValueTriple(string subjectUri, string predicateUri)
    {
        // Only the first object is inspected. If that object is a URI node, null is returned even
        // when a literal also exists for the same predicate.
        if (GetObjectNode(subjectUri, predicateUri) is not ILiteralNode literal)
        {
            return null;
        }

        var dataType = literal.DataType?.ToString();
        // The reading side accepts more datatypes than the writing side produces. xsd:float reads
        // back as double, and xsd:integer and xsd:int read back as long. Parse calls throw on
        // malformed lexical forms.
        return dataType switch
        {
            XsdLong => long.Parse(literal.Value, CultureInfo.InvariantCulture),
            XsdDouble => double.Parse(literal.Value, NumberStyles.Float, CultureInfo.InvariantCulture),
            "http://www.w3.org/2001/XMLSchema#float" => double.Parse(literal.Value, NumberStyles.Float, CultureInfo.InvariantCulture),
            XsdBoolean => bool.Parse(literal.Value),
            XsdInteger or "http://www.w3.org/2001/XMLSchema#int" => long.Parse(literal.Value, CultureInfo.InvariantCulture),
            _ => literal.Value,
        };
    }

    /// <summary>Retracts all triples of a given subject URI.</summary>
    private void RetractBySubjectUri(string subjectUri)
    {
        var subject = _graph.CreateUriNode(new Uri(subjectUri));
        var triples = _graph.GetTriplesWithSubject(subject).ToList();
        foreach (var t in triples)
        {
            _graph.Retract(t);
        }
    }
    #endregion
}
