/*
 * Stores and reads property "attachments" in the dotNetRDF graph held in `_graph`. An attachment
 * is a blank `owl:Restriction` node with `owl:onProperty` and `owl:minCardinality` 0, linked from
 * the class by `rdfs:subClassOf`. Lookups find attachments by matching that shape again. The
 * public attach, detach and set methods assert or retract these restrictions, call
 * `DropPinUnlessAttachedOnAncestor` for each property that loses an attachment, and then call
 * `MarkDirty`. The file also rebuilds a property's configuration from its config node, strategy
 * node and `rdf:List` of argument nodes, can retract that structure, and builds one-pass indexes
 * from property or field URIs to the classes that use them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using VDS.RDF;
using VDS.RDF.Ontology;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Persistence;

public partial class OntologyStore : IOntologyStore
{
    /// <summary>
    /// Writes one typed literal. A bool becomes "true" or "false" as `XsdBoolean`. Both int and
    /// long are typed `XsdLong`. A float is widened to double, then written with the round-trip "R"
    /// format as `XsdDouble`. A string gets no datatype. Any other value goes through
    /// `Convert.ToString`, with "" if that returns null. All numbers use the invariant culture, so
    /// 3.5f is stored as "3.5", not "3,5".
    /// </summary>
    private void AssertLiteralValueTripleOnNode(VDS.RDF.INode subject, string predicateUri, object value)
    {
        var predicate = _graph.CreateUriNode(new Uri(predicateUri));
        switch (value)
        {
            case bool b: _graph.Assert(new Triple(subject, predicate, _graph.CreateLiteralNode(b ? "true" : "false", new Uri(XsdBoolean)))); break;
            case long l: _graph.Assert(new Triple(subject, predicate, _graph.CreateLiteralNode(l.ToString(System.Globalization.CultureInfo.InvariantCulture), new Uri(XsdLong)))); break;
            case int i: _graph.Assert(new Triple(subject, predicate, _graph.CreateLiteralNode(i.ToString(System.Globalization.CultureInfo.InvariantCulture), new Uri(XsdLong)))); break;
            case double d: _graph.Assert(new Triple(subject, predicate, _graph.CreateLiteralNode(d.ToString("R", System.Globalization.CultureInfo.InvariantCulture), new Uri(XsdDouble)))); break;
            case float f: _graph.Assert(new Triple(subject, predicate, _graph.CreateLiteralNode(((double)f).ToString("R", System.Globalization.CultureInfo.InvariantCulture), new Uri(XsdDouble)))); break;
            case string s: _graph.Assert(new Triple(subject, predicate, _graph.CreateLiteralNode(s))); break;
            default: _graph.Assert(new Triple(subject, predicate, _graph.CreateLiteralNode(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""))); break;
        }
    }

    private object? ReadLiteralValueOnNode(VDS.RDF.INode subject, string predicateUri)
    {
        // Only the first literal object counts; URI or blank objects under the same predicate are
        // skipped, and null is returned when there is no literal at all.
        var triples = _graph.GetTriplesWithSubjectPredicate(subject, _graph.CreateUriNode(new Uri(predicateUri)));
        var literal = triples.Select(t => t.Object).OfType<ILiteralNode>().FirstOrDefault();
        if (literal == null) return null;
        // A plain literal has no datatype, so `dt` is null and the value comes back as its raw
        // string. Long, xsd:int and `XsdInteger` all read back as long, so an int written above
        // returns as a long. The Parse calls throw on a malformed lexical value.
        var dt = literal.DataType?.ToString();
        return dt switch
        {
            XsdLong => long.Parse(literal.Value, System.Globalization.CultureInfo.InvariantCulture),
            XsdDouble => double.Parse(literal.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
            "http://www.w3.org/2001/XMLSchema#float" => double.Parse(literal.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
            XsdBoolean => bool.Parse(literal.Value),
            XsdInteger or "http://www.w3.org/2001/XMLSchema#int" => long.Parse(literal.Value, System.Globalization.CultureInfo.InvariantCulture),
            _ => literal.Value
        };
    }

    /// <summary>Retracts the first-level property config graph: property → config → strategy → inline args.</summary>
    private void RetractPropertyConfigGraph(string propertyUri)
    {
        // With no `hasPropertyConfig` link there is nothing to remove. Removal runs from the
        // innermost node outward. The argument list is retracted while the strategy's `arguments`
        // triple still points at its head. Only then is the strategy retracted, and the config
        // last.
        var configUri = GetUriValue(propertyUri, "urn:atlas:vocab:hasPropertyConfig");
        if (configUri == null) return;
        var strategyUri = GetUriValue(configUri, "urn:atlas:vocab:strategy");
        if (strategyUri != null)
        {
            var argHead = GetObjectNode(strategyUri, "urn:atlas:vocab:arguments");
            if (argHead != null)
            {
                RetractArgumentList(argHead);
            }
            RetractBySubjectUri(strategyUri);
        }
        // This removes only triples whose subject is the config node; the property's own
        // `hasPropertyConfig` triple is not retracted by this method.
        RetractBySubjectUri(configUri);
    }

    private void RetractArgumentList(VDS.RDF.INode head)
    {
        // Walk the rdf:List spine: each cell has rdf:first (the arg) and rdf:rest (next cell or nil).
        // Each arg's own blank node and triples are also retracted.
        var firstPred = _graph.CreateUriNode(new Uri(RdfFirst));
        var restPred = _graph.CreateUriNode(new Uri(RdfRest));
        // `visited` stops the walk on a cyclic `rdf:rest` chain. The loop also ends at the first
        // non-blank node, such as an `rdf:nil` URI.
        var visited = new HashSet<VDS.RDF.INode>();
        VDS.RDF.INode? current = head;
        while (current is IBlankNode b && visited.Add(current))
        {
            // The next cell is read before this cell's triples are retracted below, since that
            // removes the `rdf:rest` link.
            var next = _graph.GetTriplesWithSubjectPredicate(current, restPred).Select(t => t.Object).FirstOrDefault();
            // Only blank-node arguments have their own triples removed; a URI or literal in
            // `rdf:first` loses just the pointer.
            var argNodes = _graph.GetTriplesWithSubjectPredicate(current, firstPred).Select(t => t.Object).OfType<IBlankNode>().ToList();
            foreach (var argNode in argNodes)
            {
                // Each triple set is copied with `ToList` before retracting, so the graph is not
                // changed while it is being enumerated.
                foreach (var t in _graph.GetTriplesWithSubject(argNode).ToList())
                {
                    _graph.Retract(t);
                }
            }
            // Retract the cell's own triples (rdf:first pointer + rdf:rest + anything else keyed by this cell).
            foreach (var t in _graph.GetTriplesWithSubject(current).ToList())
            {
                _graph.Retract(t);
            }
            current = next;
        }
    }

    /// <summary>
    /// Returns null when the property has no config or the config has no strategy.
    /// `configuresProperty` falls back to the property itself. The strategy kind is picked by
    /// `rdf:type` in the order Bound, Static, Calculated, so a node with several of these types
    /// takes the first match. A node with none of them gives `NullStrategy`. A missing binding path
    /// or function URI becomes "".
    /// </summary>
    private PropertyConfiguration? BuildPropertyConfiguration(string propertyUri)
    {
        var configUri = GetUriValue(propertyUri, "urn:atlas:vocab:hasPropertyConfig");
        if (configUri == null) return null;
        var configuresProperty = GetUriValue(configUri, "urn:atlas:vocab:configuresProperty") ?? propertyUri;
        var strategyUri = GetUriValue(configUri, "urn:atlas:vocab:strategy");
        if (strategyUri == null) return null;
        PropertyStrategy strategy;
        if (HasType(strategyUri, "urn:atlas:vocab:BoundStrategy"))
            strategy = new BoundStrategy(GetLiteralValue(strategyUri, "urn:atlas:vocab:bindingPath") ?? "");
        else if (HasType(strategyUri, "urn:atlas:vocab:StaticStrategy"))
            strategy = new StaticStrategy(this.ReadLiteralValueTriple(strategyUri, "urn:atlas:vocab:staticValue") ?? "");
        else if (HasType(strategyUri, "urn:atlas:vocab:CalculatedStrategy"))
            strategy = new CalculatedStrategy(GetUriValue(strategyUri, "urn:atlas:vocab:function") ?? "", BuildCalculatedArguments(strategyUri));
        else
            strategy = new NullStrategy();
        return new PropertyConfiguration(configuresProperty, strategy);
    }

    /// <summary>
    /// Arguments come out in list order from `TraverseRdfListNodes`, and `Order` is read
    /// separately, so the two can disagree. With no `arguments` list the result is an empty array,
    /// not null.
    /// </summary>
    private IReadOnlyList<FunctionArgument> BuildCalculatedArguments(string strategyUri)
    {
        var listHead = GetObjectNode(strategyUri, "urn:atlas:vocab:arguments");
        if (listHead != null)
        {
            var args = new List<FunctionArgument>();
            foreach (var node in TraverseRdfListNodes(listHead))
            {
                var name = ReadLiteralValue(node, "urn:atlas:vocab:argParameterName") ?? "";
                var orderRaw = ReadLiteralValue(node, "urn:atlas:vocab:argOrder");
                // A missing or non-integer order value gives 0, so "2" becomes 2 and "x" becomes
                // 0.
                var order = int.TryParse(orderRaw, out var ord) ? ord : 0;
                // A node typed `PropertyRefArgument` becomes a property reference, with "" for a
                // missing property URI and an optional instance URI. Any other node is treated as
                // a literal argument.
                var isPropertyRef = _graph.GetTriplesWithSubjectPredicate(node, _graph.CreateUriNode(new Uri(RdfType)))
                    .Select(t => t.Object).OfType<IUriNode>().Any(n => n.Uri.ToString() == "urn:atlas:vocab:PropertyRefArgument");
                ArgumentValueSource source;
                if (isPropertyRef)
                {
                    var propertyUri = ReadUriValue(node, "urn:atlas:vocab:argPropertyUri") ?? "";
                    var instanceUri = ReadUriValue(node, "urn:atlas:vocab:argInstanceUri");
                    source = new PropertyReferenceSource(propertyUri, instanceUri);
                }
                else
                {
                    // This goes through `ReadLiteralValueOnNode`, so typed literals come back as
                    // long, double or bool. A missing value becomes "".
                    var literal = ReadLiteralValueOnNode(node, "urn:atlas:vocab:argLiteralValue") ?? "";
                    source = new LiteralValueSource(literal);
                }
                args.Add(new FunctionArgument(name, order, source));
            }
            return args;
        }
        return Array.Empty<FunctionArgument>();
    }

    /// <summary>Declares the property as a representative of the target class.</summary>
    public void AttachPropertyToClass(string classUri, string propertyUri)
    {
        // Calling this again is harmless, since `AssertAttachmentRestriction` exits early when a
        // matching restriction already exists.
        AssertAttachmentRestriction(classUri, propertyUri);
        this.MarkDirty();
    }

    /// <summary>Removes the representative status of the property on the target class.</summary>
    public void DetachPropertyFromClass(string classUri, string propertyUri)
    {
        // The restriction is removed before the pin check, so that check sees the class without
        // this attachment.
        RetractAttachmentRestriction(classUri, propertyUri);
        this.DropPinUnlessAttachedOnAncestor(classUri, propertyUri);
        this.MarkDirty();
    }

    /// <summary>
    /// Replaces the full set of properties attached to a class, asserting and retracting
    /// as needed. Pins of detached properties are dropped unless the property is attached on an ancestor.
    /// </summary>
    public void SetClassAttachments(string classUri, IReadOnlyList<string> propertyUris)
    {
        // A null list counts as empty, so it detaches every declared property. Null or empty
        // entries are dropped, and comparison is ordinal. For example, with existing {A, B} and
        // desired {B, C}, C is asserted, A is retracted and its pin checked, and B is left alone.
        var desired = new HashSet<string>(propertyUris?.Where(u => !string.IsNullOrEmpty(u)) ?? Array.Empty<string>(), StringComparer.Ordinal);
        // `GetDeclaredAttachmentTargets` is lazy, so it is copied into a set before the loops
        // below change the graph.
        var existing = new HashSet<string>(GetDeclaredAttachmentTargets(classUri), StringComparer.Ordinal);
        foreach (var p in desired)
            if (!existing.Contains(p)) AssertAttachmentRestriction(classUri, p);
        foreach (var p in existing)
            if (!desired.Contains(p))
            {
                RetractAttachmentRestriction(classUri, p);
                this.DropPinUnlessAttachedOnAncestor(classUri, p);
            }
        this.MarkDirty();
    }

    /// <summary>Syncs the OWL MinCardinality=0 restrictions on the target classes for this property to match the given list.</summary>
    private void ReconcileAttachmentRestrictions(string propertyUri, IReadOnlyList<string> targetClassUris)
    {
        // Classes that are subclasses of `CompoundPropertyType` are left out of the desired set.
        // Unlike the public methods, this method does not call `MarkDirty` itself.
        var desired = new HashSet<string>(targetClassUris?.Where(u => !string.IsNullOrEmpty(u) && !IsSubClassOf(u, "urn:atlas:vocab:CompoundPropertyType")) ?? Array.Empty<string>(), StringComparer.Ordinal);
        // The existing set omits classes that `GetClassesAttachedToProperty` filters out, so
        // restrictions on those classes are left as they are.
        var existing = new HashSet<string>(GetClassesAttachedToProperty(propertyUri), StringComparer.Ordinal);
        foreach (var cls in desired)
            if (!existing.Contains(cls)) AssertAttachmentRestriction(cls, propertyUri);
        foreach (var cls in existing)
            if (!desired.Contains(cls))
            {
                RetractAttachmentRestriction(cls, propertyUri);
                this.DropPinUnlessAttachedOnAncestor(cls, propertyUri);
            }
    }

    private void AssertAttachmentRestriction(string classUri, string propertyUri)
    {
        // Each assert makes a new blank node, so this check is what keeps a class from getting two
        // restrictions for one property.
        if (this.FindAttachmentBlanks(classUri, propertyUri).Any()) return;
        var classNode = _graph.CreateUriNode(new Uri(classUri));
        var rdfTypeNode = _graph.CreateUriNode(new Uri(RdfType));
        var subClassOf = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        var restrictionType = _graph.CreateUriNode(new Uri(OwlRestriction));
        var onProperty = _graph.CreateUriNode(new Uri(OwlOnProperty));
        var minCardinality = _graph.CreateUriNode(new Uri(OwlMinCardinality));
        // Four triples form one attachment: the restriction's type, its `onProperty`,
        // `minCardinality` 0 as a non-negative integer, and the class's `subClassOf` link to it.
        var restriction = _graph.CreateBlankNode();
        _graph.Assert(new Triple(restriction, rdfTypeNode, restrictionType));
        _graph.Assert(new Triple(restriction, onProperty, _graph.CreateUriNode(new Uri(propertyUri))));
        _graph.Assert(new Triple(restriction, minCardinality, NonNegativeIntegerLiteral(0)));
        _graph.Assert(new Triple(classNode, subClassOf, restriction));
    }

    private void RetractAttachmentRestriction(string classUri, string propertyUri)
    {
        var classNode = _graph.CreateUriNode(new Uri(classUri));
        var subClassOf = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        // Every matching restriction is removed, so duplicates disappear together. The list is
        // materialised first because `FindAttachmentBlanks` reads the graph lazily.
        foreach (var restriction in this.FindAttachmentBlanks(classUri, propertyUri).ToList())
        {
            foreach (var t in _graph.GetTriplesWithSubject(restriction).ToList())
                _graph.Retract(t);
            _graph.Retract(new Triple(classNode, subClassOf, restriction));
        }
    }

    /// <summary>
    /// Lazy iterator. A restriction matches when it is a blank `subClassOf` object typed
    /// `owl:Restriction`, is on this property, and has some `minCardinality` value, which need not
    /// be 0.
    /// </summary>
    private IEnumerable<IBlankNode> FindAttachmentBlanks(string classUri, string propertyUri)
    {
        var classNode = _graph.CreateUriNode(new Uri(classUri));
        var subClassOf = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        var rdfTypeNode = _graph.CreateUriNode(new Uri(RdfType));
        var owlRestrictionNode = _graph.CreateUriNode(new Uri(OwlRestriction));
        var owlOnPropertyNode = _graph.CreateUriNode(new Uri(OwlOnProperty));
        var owlMinCardinalityNode = _graph.CreateUriNode(new Uri(OwlMinCardinality));
        var propNode = _graph.CreateUriNode(new Uri(propertyUri));
        foreach (var outbound in _graph.GetTriplesWithSubjectPredicate(classNode, subClassOf))
        {
            if (outbound.Object is not IBlankNode restriction) continue;
            var isRestrictionType = _graph.GetTriplesWithSubjectPredicate(restriction, rdfTypeNode)
                .Any(t => t.Object.Equals(owlRestrictionNode));
            if (!isRestrictionType) continue;
            var onProp = _graph.GetTriplesWithSubjectPredicate(restriction, owlOnPropertyNode)
                .Any(t => t.Object.Equals(propNode));
            if (!onProp) continue;
            var hasMin = _graph.GetTriplesWithSubjectPredicate(restriction, owlMinCardinalityNode).Any();
            if (!hasMin) continue;
            yield return restriction;
        }
    }

    /// <summary>Returns all class URIs whose restrictions name <paramref name="propertyUri"/> as a property they require.</summary>
    private IReadOnlyList<string> GetClassesAttachedToProperty(string propertyUri)
    {
        // `GetUriNode` does not create a node. When the property never appears in the graph, no
        // restriction can name it, so the method returns empty at once.
        var propNode = _graph.GetUriNode(new Uri(propertyUri));
        if (propNode == null) return Array.Empty<string>();
        var owlOnPropertyNode = _graph.CreateUriNode(new Uri(OwlOnProperty));
        var subClassOf = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        var owlMinCardinalityNode = _graph.CreateUriNode(new Uri(OwlMinCardinality));
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Unlike `FindAttachmentBlanks`, the `owl:Restriction` type triple is not checked here.
        // Only a blank subject with a `minCardinality` triple is required.
        foreach (var t in _graph.GetTriplesWithPredicateObject(owlOnPropertyNode, propNode))
        {
            if (t.Subject is not IBlankNode restriction) continue;
            if (!_graph.GetTriplesWithSubjectPredicate(restriction, owlMinCardinalityNode).Any()) continue;
            foreach (var incoming in _graph.GetTriplesWithPredicateObject(subClassOf, restriction))
            {
                if (incoming.Subject is not IUriNode classNode) continue;
                var cls = classNode.Uri.ToString();
                // Skip dangling refs: only surface if the target class still exists as a node in the graph.
                // Exception: NodeBase is a structural attach point with no type triple of its own.
                var isLiveTarget = string.Equals(cls, "urn:atlas:vocab:NodeBase", StringComparison.Ordinal)
                    || this.NodeTypeExists(cls);
                // `seen` is updated even for classes that are not live. This is harmless, because
                // the same URI always gives the same liveness answer. The result keeps graph order
                // with no duplicates.
                if (seen.Add(cls) && isLiveTarget) result.Add(cls);
            }
        }
        return result;
    }

    /// <summary>
    /// One-pass inverse of <see cref="GetClassesAttachedToProperty"/>. Walks every
    /// <c>owl:Restriction</c> with <c>owl:minCardinality</c> in the graph once and
    /// groups subject classes by their <c>owl:onProperty</c> target.
    /// </summary>
    private Dictionary<string, List<string>> BuildAttachmentIndex()
    {
        var onPropertyNode = _graph.CreateUriNode(new Uri(OwlOnProperty));
        var subClassOf = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        var owlMinCardinalityNode = _graph.CreateUriNode(new Uri(OwlMinCardinality));
        var index = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Caches `NodeTypeExists` per class, so a class shared by many restrictions is looked up
        // once per index build.
        var nodeTargetMemo = new Dictionary<string, bool>(StringComparer.Ordinal);
        bool IsNodeTarget(string classUri)
        {
            if (string.Equals(classUri, "urn:atlas:vocab:NodeBase", StringComparison.Ordinal)) return true;
            return nodeTargetMemo.TryGetValue(classUri, out var cached)
                ? cached
                : nodeTargetMemo[classUri] = NodeTypeExists(classUri);
        }
        // Uses the same test as `GetClassesAttachedToProperty`: a blank subject, a URI object and
        // a `minCardinality` triple. A property gets a key only once a live class is found. For
        // example, P restricted on both an existing class A and NodeBase gives index[P] = [A,
        // NodeBase].
        foreach (var t in _graph.GetTriplesWithPredicate(onPropertyNode))
        {
            if (t.Subject is not IBlankNode restriction) continue;
            if (t.Object is not IUriNode propNode) continue;
            if (!_graph.GetTriplesWithSubjectPredicate(restriction, owlMinCardinalityNode).Any()) continue;
            var propUri = propNode.Uri.ToString();
            foreach (var incoming in _graph.GetTriplesWithPredicateObject(subClassOf, restriction))
            {
                if (incoming.Subject is not IUriNode classNode) continue;
                var cls = classNode.Uri.ToString();
                if (!IsNodeTarget(cls)) continue;
                if (!index.TryGetValue(propUri, out var bucket))
                    index[propUri] = bucket = new List<string>();
                // Keeps each class once per property, even when several restrictions link the same
                // pair.
                if (!bucket.Contains(cls, StringComparer.Ordinal)) bucket.Add(cls);
            }
        }
        return index;
    }

    /// <summary>
    /// One-pass inverse of <see cref="GetOwnCompoundFieldUris"/>. Walks every
    /// declared subclass of <c>urn:atlas:vocab:CompoundPropertyType</c> once and
    /// groups the parent class URI by each of its own-declared compound field URI.
    /// </summary>
    private Dictionary<string, List<string>> BuildCompoundFieldIndex()
    {
        var index = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Only fields each compound class declares itself are grouped. A class with no own fields
        // adds no entry, and a field shared by two classes lists both.
        foreach (var compoundClass in GetAllSubClassUris("urn:atlas:vocab:CompoundPropertyType"))
        {
            foreach (var fieldUri in GetOwnCompoundFieldUris(compoundClass))
            {
                if (!index.TryGetValue(fieldUri, out var bucket))
                    index[fieldUri] = bucket = new List<string>();
                if (!bucket.Contains(compoundClass, StringComparer.Ordinal))
                    bucket.Add(compoundClass);
            }
        }
        return index;
    }

    /// <summary>Returns the set of property URIs whose class restriction targets the given class (MinCardinality=0 = representative).</summary>
    public IEnumerable<string> GetDeclaredAttachmentTargets(string classUri)
    {
        // A null or empty class yields nothing. Because this is an iterator, the graph is only
        // read as the caller enumerates the result.
        if (string.IsNullOrEmpty(classUri)) yield break;
        var classNode = _graph.CreateUriNode(new Uri(classUri));
        var subClassOf = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        var rdfTypeNode = _graph.CreateUriNode(new Uri(RdfType));
        var owlRestrictionNode = _graph.CreateUriNode(new Uri(OwlRestriction));
        var owlOnPropertyNode = _graph.CreateUriNode(new Uri(OwlOnProperty));
        var owlMinCardinalityNode = _graph.CreateUriNode(new Uri(OwlMinCardinality));

        foreach (var outbound in _graph.GetTriplesWithSubjectPredicate(classNode, subClassOf))
        {
            if (outbound.Object is not IBlankNode restriction) continue;
            var isRestrictionType = _graph.GetTriplesWithSubjectPredicate(restriction, rdfTypeNode)
                .Any(t => t.Object.Equals(owlRestrictionNode));
            if (!isRestrictionType) continue;
            var hasMin = _graph.GetTriplesWithSubjectPredicate(restriction, owlMinCardinalityNode).Any();
            if (!hasMin) continue;
            // Only the first URI `onProperty` object is used, and a restriction without one is
            // skipped. The same property is yielded twice if two restrictions name it.
            var prop = _graph.GetTriplesWithSubjectPredicate(restriction, owlOnPropertyNode)
                .Select(t => t.Object)
                .OfType<IUriNode>()
                .FirstOrDefault();
            if (prop != null) yield return prop.Uri.ToString();
        }
    }
}
