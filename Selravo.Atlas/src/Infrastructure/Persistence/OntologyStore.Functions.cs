using System.Globalization;
using VDS.RDF;
using VDS.RDF.Ontology;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Persistence;

public partial class OntologyStore : IOntologyStore
{
    // Clear every scalar triple asserted for a Node Type before it is re-added.
    // Keeps Pin cut-ins (blank-node rdfs:subClassOf) intact.
    private void RetractNodeTypeScalars(string uri)
    {
        var subject = _graph.CreateUriNode(new Uri(uri));
        var subClassOf = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        // The triples are copied into a list so the graph can be changed while looping over it.
        foreach (var triple in _graph.GetTriplesWithSubject(subject).ToList())
        {
            if (triple.Predicate.Equals(subClassOf) && triple.Object is IBlankNode)
                continue; // a Pin cut-in
            _graph.Retract(triple);
        }
    }

    public bool UpdateNodeType(string uri, UpdateNodeRequest update)
    {
        var currentDef = GetNodeType(uri);
        if (currentDef == null) return false;
        // Only subjects described as a "Type" can be updated. Anything else that GetNodeType
        // resolves is refused.
        if (DescribeSubjectKind(uri) != "Type") return false;

        // Properties and SourceLibrary always come from the current definition, so an update can
        // only change the label, comment, parent type and abstract flag.
        var newDef = new NodeDefinition(
            Uri: uri,
            Label: update.Label ?? currentDef.Label,
            Comment: update.Comment ?? currentDef.Comment,
            ParentType: update.ParentType ?? currentDef.ParentType,
            Properties: currentDef.Properties,
            SourceLibrary: currentDef.SourceLibrary,
            IsAbstract: update.IsAbstract ?? currentDef.IsAbstract
        );

        AddNodeType(newDef);
        return true;
    }

    // --- Manipulation Function (ADR 017) ---------------------------------------

    public IEnumerable<FunctionDefinition> GetFunctions()
    {
        foreach (var uri in GetSubjectUrisByType("https://w3id.org/function/ontology#Function"))
            yield return BuildFunctionDefinition(uri);
    }

    public FunctionDefinition? GetFunction(string uri)
    {
        if (!HasType(uri, "https://w3id.org/function/ontology#Function"))
            return null;
        return BuildFunctionDefinition(uri);
    }

    /// <summary>
    /// This builds the whole definition just to test for the Function's rdf:type.
    /// </summary>
    public bool FunctionExists(string uri) => GetFunction(uri) != null;

    public void AddFunction(FunctionDefinition function)
    {
        var funcNode = _graph.CreateUriNode(new Uri(function.Uri));

        // Idempotent re-assert (ADR 017 §3.5): retract any prior rtfn-vocab graph
        // for this URI before writing the new one.
        RetractFunctionGraph(function.Uri);

        var resource = _graph.CreateOntologyResource(new Uri(function.Uri));
        // The Function type is asserted only after the retraction, so a re-added Function keeps
        // exactly one fresh set of triples.
        resource.AddType(_graph.CreateOntologyResource(new Uri("https://w3id.org/function/ontology#Function")));
        if (!string.IsNullOrEmpty(function.Label))
            resource.AddLabel(function.Label);
        if (!string.IsNullOrEmpty(function.Comment))
            resource.AddComment(function.Comment);

        // The Function's library membership is carried on rdfs:domain so the
        // editor can bucket Functions into libraries.
        if (!string.IsNullOrEmpty(function.Library))
        {
            AssertUriTriple(function.Uri, RdfsDomain, function.Library);
        }

        // Parameters -- rtfn:Parameter nodes in a List via rtfn:expects.
        if (function.Parameters.Count > 0)
        {
            var paramUris = new List<string>();
            foreach (var param in function.Parameters)
            {
                // Parameter nodes are addressed by name. For example, parameter "a" of "urn:x:f"
                // becomes "urn:x:f/param/a", so two parameters with the same name write onto one
                // node.
                var pUri = $"{function.Uri}/param/{param.Name}";
                paramUris.Add(pUri);
                AssertUriTriple(pUri, RdfType, "https://w3id.org/function/ontology#Parameter");
                AssertUriTriple(pUri, "https://w3id.org/function/ontology#predicate", param.PredicateUri);
                AssertBooleanTriple(pUri, "https://w3id.org/function/ontology#required", param.Required);
                if (!string.IsNullOrEmpty(param.Type))
                    AssertUriTriple(pUri, "https://w3id.org/function/ontology#type", ExpandCurie(param.Type));
                // ADR 017 §10: a new Predicate (Property) mirrors the Parameter's
                // Label / Type; an existing one is left untouched.
                AssertSharedPredicate(param.PredicateUri, param.Label, param.Comment, param.Type);
            }
            // The rtfn:expects list keeps the order of function.Parameters.
            var expectsHead = BuildRdfList(paramUris);
            _graph.Assert(new Triple(funcNode, _graph.CreateUriNode(new Uri("https://w3id.org/function/ontology#expects")), expectsHead));
        }

        // Output -- a single rtfn:Output node in a List via rtfn:returns.
        if (function.Output != null)
        {
            var output = function.Output;
            var outputUri = $"{function.Uri}/output/{output.Name}";
            AssertUriTriple(outputUri, RdfType, "https://w3id.org/function/ontology#Output");
            AssertUriTriple(outputUri, "https://w3id.org/function/ontology#predicate", output.PredicateUri);
            if (!string.IsNullOrEmpty(output.Type))
                AssertUriTriple(outputUri, "https://w3id.org/function/ontology#type", ExpandCurie(output.Type));
            var returnsHead = BuildRdfList(new[] { outputUri });
            _graph.Assert(new Triple(funcNode, _graph.CreateUriNode(new Uri("https://w3id.org/function/ontology#returns")), returnsHead));
        }

        // Implementation + Mapping (ADR 017 §5: always a Mapping; C# is the v1
        // implementation Type).
        if (function.Implementation != null)
        {
            var implUri = $"{function.Uri}/impl";
            var mappingUri = $"{function.Uri}/mapping";
            AssertUriTriple(implUri, RdfType, "urn:atlas:vocab:CSharpFunctionImplementation");
            AssertLiteralTriple(implUri, "urn:atlas:vocab:body", function.Implementation.Body);
            AssertUriTriple(mappingUri, RdfType, "https://w3id.org/function/ontology#Mapping");
            AssertUriTriple(mappingUri, "https://w3id.org/function/ontology#function", function.Uri);
            AssertUriTriple(mappingUri, "https://w3id.org/function/ontology#implementation", implUri);
        }

        // Anchor pins (ADR 017 §7).
        if (function.Anchor is { Inputs.Count: > 0 })
        {
            // Only Functions with at least one anchor input get provenance nodes.
            EmitProvenanceNodes(function);
        }

        MarkDirty();
    }

    // ADR 017 §10: when the Function references a Predicate that is not yet declared
    // as a Property, mirror the Parameter's Label / Comment / Type onto a new
    // Property so it appears in the Property catalogue. An existing
    // Property declaration is never overwritten.
    private void AssertSharedPredicate(string predicateUri, string? label, string? comment, string? rangeUri)
    {
        if (string.IsNullOrEmpty(predicateUri)) return;
        // If the Predicate is already declared as either property kind, nothing is written.
        if (HasType(predicateUri, OwlObjectProperty) || HasType(predicateUri, OwlDatatypeProperty))
            return;

        var expandedRange = string.IsNullOrEmpty(rangeUri) ? null : ExpandCurie(rangeUri!);
        // A range that is an XSD datatype makes a DatatypeProperty. Any other range, or no range
        // at all, makes an ObjectProperty.
        var kind = expandedRange != null && IsXsdDatatype(expandedRange)
            ? OwlDatatypeProperty
            : OwlObjectProperty;
        AssertUriTriple(predicateUri, RdfType, kind);
        if (!string.IsNullOrEmpty(label))
            AssertLiteralTriple(predicateUri, RdfsLabel, label!);
        if (!string.IsNullOrEmpty(comment))
            AssertLiteralTriple(predicateUri, RdfsComment, comment!);
        if (expandedRange != null)
            AssertUriTriple(predicateUri, RdfsRange, expandedRange);
    }

    // ADR 017 §7 anchor pins + §9 provenance assertion (option a). Emits one
    // vocab:OutputFieldLinksToInputField Provenance per Function-scope anchor pin,
    // resolving the pin's compound slots to concrete Property URIs via the Compound
    // Type graph walk described in ADR 017 §7.3.1.
    private void EmitProvenanceNodes(FunctionDefinition function)
    {
        var anchor = function.Anchor;
        if (anchor == null || anchor.Inputs.Count == 0) return;

        // A v1 (Timestamp-passthrough) normalize is modelled internally so its
        // rewrite rule addresses each input compound's `Timestamp` slot rather than
        // a real output slot.
        var isPassthrough = anchor.Inputs.Count == 1
            && string.Equals(anchor.OutputField, "Timestamp", StringComparison.Ordinal)
            && string.Equals(anchor.Inputs[0].InputField, "Timestamp", StringComparison.Ordinal);

        foreach (var input in anchor.Inputs)
        {
            // An anchor input naming no known parameter is skipped without error.
            var param = function.Parameters.FirstOrDefault(p => p.Name == input.ParameterName);
            if (param == null) continue;

            var inputFieldUri = ResolveFieldUri(param.Type, input.InputField);

            string outputFieldUri;
            string provenanceUri;
            string label;

            if (isPassthrough)
            {
                outputFieldUri = inputFieldUri; // the output Timestamp is the input Timestamp
                provenanceUri = $"{function.Uri}/provenance/Timestamp";
                label = $"{LocalName(function.Uri)}: output Timestamp <- {param.Name}.Timestamp";
            }
            else
            {
                // A Function without an Output resolves against a null type, which uses the
                // atlas-common namespace.
                outputFieldUri = ResolveFieldUri(function.Output?.Type, anchor.OutputField);
                // Example: output field "Value", parameter "in" and input field "Ts" give
                // "<function>/provenance/Value__from__in__Ts". RetractFunctionGraph finds these
                // nodes by the "/provenance/" prefix, so the prefix must stay in step with it.
                provenanceUri = $"{function.Uri}/provenance/{SanitiseSegment(anchor.OutputField)}__from__{SanitiseSegment(param.Name)}__{SanitiseSegment(input.InputField)}";
                label = $"{LocalName(function.Uri)}: output {anchor.OutputField} <- {param.Name}.{input.InputField}";
            }

            // The direction is reversed from the argument names here: the output field becomes
            // vocab:sourceField and the input field becomes vocab:targetField.
            EmitProvenanceNode(
                provenanceUri: provenanceUri,
                label: label,
                sourceFieldUri: outputFieldUri,
                targetFieldUri: inputFieldUri,
                paramUri: $"{function.Uri}/param/{param.Name}");
        }
    }

    // ADR 017 §7.3 step 5, the emitted shape:
    //   <provenance-uri>  rdf:type                               owl:Class
    //   <provenance-uri>  rdfs:subClassOf                        vocab:OutputFieldLinksToInputField
    //   <provenance-uri>  rdfs:label                             label
    //   <provenance-uri>  vocab:sourceField                      <sourceFieldUri>
    //   <provenance-uri>  vocab:targetField                      <targetFieldUri>
    //   <provenance-uri>  vocab:Parameter                        <Parameter URI>
    //   <provenance-uri>  vocab:contributesToNormalizationAnchor true
    private void EmitProvenanceNode(string provenanceUri, string label, string sourceFieldUri, string targetFieldUri, string paramUri)
    {
        var subject = _graph.CreateUriNode(new Uri(provenanceUri));
        var rdfType = _graph.CreateUriNode(new Uri(RdfType));
        var subClassOf = _graph.CreateUriNode(new Uri(RdfsSubClassOf));

        _graph.Assert(new Triple(subject, rdfType, _graph.CreateUriNode(new Uri(OwlClass))));
        _graph.Assert(new Triple(subject, subClassOf, _graph.CreateUriNode(new Uri("urn:atlas:vocab:OutputFieldLinksToInputField"))));
        AssertLiteralTriple(provenanceUri, RdfsLabel, label);
        AssertUriTriple(provenanceUri, "urn:atlas:vocab:sourceField", sourceFieldUri);
        AssertUriTriple(provenanceUri, "urn:atlas:vocab:targetField", targetFieldUri);
        AssertUriTriple(provenanceUri, "urn:atlas:vocab:Parameter", paramUri);
        AssertBooleanTriple(provenanceUri, "urn:atlas:vocab:contributesToNormalizationAnchor", true);
    }

    // ADR 017 §7.3.1: walk a Compound Type's fields and return the concrete
    // Property URI whose local name matches `fieldName`. A linked Property URL is
    // its own address, so a defined Compound is resolved by membership alone;
    // only a Type not yet defined falls back to the namespace convention.
    private string ResolveFieldUri(string? compoundTypeUri, string fieldName)
    {
        // Convention fallback: parameter and anchor slot names are semantically
        // meaningful (the engine treats "Timestamp" specially), so a Type that is
        // not defined yet still resolves to a concrete Property URI in its namespace.
        var fallback = CompoundNamespace(compoundTypeUri) + fieldName;
        // With no type to walk, the field resolves by convention alone, for example
        // "urn:atlas:ontology:atlas-common:Timestamp".
        if (string.IsNullOrEmpty(compoundTypeUri)) return fallback;

        // The visited set is passed into the walk so it can guard against revisits while following
        // nested Compound Types.
        var match = FindCompoundFieldProperty(compoundTypeUri!, fieldName, new HashSet<string>(StringComparer.Ordinal));
        return match ?? fallback;
    }

    // A Compound Type's own URL names its namespace (everything up to its last colon);
    // anything outside urn:atlas:ontology: falls back to atlas-common.
    private static string CompoundNamespace(string? compoundTypeUri)
    {
        const string ns = "urn:atlas:ontology:";
        if (!string.IsNullOrEmpty(compoundTypeUri) && compoundTypeUri!.StartsWith(ns, StringComparison.Ordinal))
        {
            var lastColon = compoundTypeUri.LastIndexOf(':');
            // Example: "urn:atlas:ontology:lib:Sample" has its last colon at index 22, which is at
            // least 19 (the prefix length), so it yields "urn:atlas:ontology:lib:".
            // "urn:atlas:ontology:Sample" has its last colon at index 18, which is inside the
            // prefix, so it falls back to atlas-common.
            if (lastColon >= ns.Length)
                return compoundTypeUri[..(lastColon + 1)];
        }
        return "urn:atlas:ontology:atlas-common:";
    }

    private static string SanitiseSegment(string s)
    {
        // Every character other than a letter, digit, '-' or '_' becomes '_'. This means "a.b" and
        // "a b" both map to "a_b" and produce the same provenance URI.
        return new string(s.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
    }

    // Removes everything a prior AddFunction wrote for this URI: the expects/returns
    // lists, the Mapping and its Implementation, the Function's provenance nodes and
    // the Function's own triples.
    private void RetractFunctionGraph(string functionUri)
    {
        var funcNode = _graph.CreateUriNode(new Uri(functionUri));

        // Each list is taken apart while the function's rtfn:expects or rtfn:returns triple still
        // points to its head. The triple itself is removed afterwards.
        var expectsHead = GetObjectNode(functionUri, "https://w3id.org/function/ontology#expects");
        if (expectsHead != null)
            RetractRdfList(expectsHead, true);
        foreach (var triple in _graph.GetTriplesWithSubjectPredicate(funcNode, _graph.CreateUriNode(new Uri("https://w3id.org/function/ontology#expects"))).ToList())
            _graph.Retract(triple);

        var returnsHead = GetObjectNode(functionUri, "https://w3id.org/function/ontology#returns");
        if (returnsHead != null)
            RetractRdfList(returnsHead, true);
        foreach (var triple in _graph.GetTriplesWithSubjectPredicate(funcNode, _graph.CreateUriNode(new Uri("https://w3id.org/function/ontology#returns"))).ToList())
            _graph.Retract(triple);

        // The Mapping is found through its rtfn:function link back to this Function. The
        // Implementation URI must be read from it before the Mapping's own triples are retracted.
        var mappingUri = GetSubjectByPredicateObject("https://w3id.org/function/ontology#function", functionUri);
        if (mappingUri != null)
        {
            var implUri = GetUriValue(mappingUri, "https://w3id.org/function/ontology#implementation");
            if (implUri != null)
                RetractBySubjectUri(implUri);
            RetractBySubjectUri(mappingUri);
        }

        var provenancePrefix = functionUri + "/provenance/";
        // Only provenance nodes under this Function's URI are removed. Other Functions' links to
        // the same fields stay.
        var provenanceUris = GetAllSubClassUris("urn:atlas:vocab:OutputFieldLinksToInputField")
            .Where(u => u.StartsWith(provenancePrefix, StringComparison.Ordinal))
            .ToList();
        foreach (var provenanceUri in provenanceUris)
            RetractRelationship(provenanceUri);

        // The Function's own triples go last, because the lookups above read the expects and
        // returns heads from them.
        RetractBySubjectUri(functionUri);
    }

    public void RemoveFunction(string uri)
    {
        // The graph is marked dirty even when nothing was stored under this URI.
        RetractFunctionGraph(uri);
        MarkDirty();
    }

    public bool UpdateFunction(string uri, UpdateFunctionRequest update)
    {
        var currentDef = GetFunction(uri);
        if (currentDef == null) return false;

        // An anchor with an empty input list clears the anchor; no anchor keeps the current one.
        var anchor = update.Anchor switch
        {
            null => currentDef.Anchor,
            { Inputs.Count: 0 } => null,
            _ => update.Anchor
        };

        var newDef = new FunctionDefinition(
            uri,
            update.Label ?? currentDef.Label,
            update.Comment ?? currentDef.Comment,
            update.Library ?? currentDef.Library,
            update.Parameters ?? currentDef.Parameters,
            update.Output ?? currentDef.Output,
            update.Implementation ?? currentDef.Implementation,
            anchor,
            null);

        // AddFunction retracts and rewrites the whole Function, so an update is a full re-assert
        // of the merged definition.
        AddFunction(newDef);
        return true;
    }

    // --- Compound (Data) Types ---------------------------------------------------

    public IEnumerable<CompoundPropertyType> GetCompoundTypes()
    {
        foreach (var uri in GetAllSubClassUris("urn:atlas:vocab:CompoundPropertyType"))
            yield return BuildCompoundType(uri, null);
    }

    public CompoundPropertyType? GetCompoundType(string uri)
    {
        if (!IsSubClassOf(uri, "urn:atlas:vocab:CompoundPropertyType"))
            return null;
        return BuildCompoundType(uri, null);
    }

    public void AddCompoundType(DataTypeDefinition dataType)
    {
        foreach (var field in dataType.Fields)
        {
            // All fields are validated before anything is retracted. An unknown Property therefore
            // throws and leaves the stored Data Type as it was.
            if (string.IsNullOrEmpty(field.PropertyUri) || !PropertyExists(field.PropertyUri))
                throw new InvalidOperationException(
                    $"Data Type '{dataType.Uri}' links unknown field Property '{field.PropertyUri}'. " +
                    "Fields must be existing Properties linked by URI (ADR 007).");
        }

        // The old field sequence and the old triples are cleared first, so re-adding the same URI
        // replaces its definition rather than merging with it.
        RetractCompoundType(dataType.Uri);

        var subject = _graph.CreateUriNode(new Uri(dataType.Uri));
        var rdfType = _graph.CreateUriNode(new Uri(RdfType));
        var subClassOf = _graph.CreateUriNode(new Uri(RdfsSubClassOf));

        _graph.Assert(new Triple(subject, rdfType, _graph.CreateUriNode(new Uri(OwlClass))));
        _graph.Assert(new Triple(subject, subClassOf, _graph.CreateUriNode(new Uri("urn:atlas:vocab:NodeBase"))));
        _graph.Assert(new Triple(subject, subClassOf, _graph.CreateUriNode(new Uri("urn:atlas:vocab:CompoundPropertyType"))));
        if (!string.IsNullOrEmpty(dataType.Label))
            _graph.CreateOntologyResource(new Uri(dataType.Uri)).AddLabel(dataType.Label);
        if (!string.IsNullOrEmpty(dataType.Comment))
            _graph.CreateOntologyResource(new Uri(dataType.Uri)).AddComment(dataType.Comment);

        AssertCompoundFields(dataType.Uri, dataType.Fields);
        MarkDirty();
    }

    public void RemoveCompoundType(string uri)
    {
        // URIs that are not Compound Types are left alone and the graph is not marked dirty.
        if (!IsSubClassOf(uri, "urn:atlas:vocab:CompoundPropertyType")) return;
        RetractCompoundType(uri);
        MarkDirty();
    }

    // Properties ranging over the Data Type and other Data Types nesting it.
    public IEnumerable<CompoundTypeDependent> GetCompoundTypeDependents(string uri)
    {
        foreach (var property in GetProperties())
        {
            // The range match is an exact ordinal comparison of the full URI, so a CURIE form of
            // the same URI would not match.
            if (string.Equals(property.Range, uri, StringComparison.Ordinal))
                yield return new CompoundTypeDependent(property.Uri, "property", "property-ranges-over-data-type");
        }

        foreach (var compound in GetCompoundTypes())
        {
            // A Data Type listing itself as a field type is not reported as its own dependent.
            if (string.Equals(compound.Uri, uri, StringComparison.Ordinal)) continue;
            if (compound.Fields.Any(f => string.Equals(f.TypeUri, uri, StringComparison.Ordinal)))
                yield return new CompoundTypeDependent(compound.Uri, "dataType", "data-type-nests-data-type");
        }
    }

    // Each field is an owl:Restriction (onProperty, cardinality 1) the compound is a
    // subclass of; the field order is kept as an RDF list on vocab:fieldSequence and
    // the time-axis field on vocab:timeAxisField.
    private void AssertCompoundFields(string compoundUri, IReadOnlyList<DataTypeField> fields)
    {
        var subject = _graph.CreateUriNode(new Uri(compoundUri));
        var rdfType = _graph.CreateUriNode(new Uri(RdfType));
        var subClassOf = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        var restriction = _graph.CreateUriNode(new Uri(OwlRestriction));
        var onProperty = _graph.CreateUriNode(new Uri(OwlOnProperty));
        var cardinality = _graph.CreateUriNode(new Uri(OwlCardinality));

        foreach (var field in fields)
        {
            // Each field gets a fresh blank restriction node, so restrictions are never shared
            // between fields or between compounds.
            var restrictionNode = _graph.CreateBlankNode();
            _graph.Assert(new Triple(restrictionNode, rdfType, restriction));
            _graph.Assert(new Triple(restrictionNode, onProperty, _graph.CreateUriNode(new Uri(field.PropertyUri))));
            // Cardinality 1 declares that each field occurs exactly once on the compound.
            _graph.Assert(new Triple(restrictionNode, cardinality, NonNegativeIntegerLiteral(1)));
            _graph.Assert(new Triple(subject, subClassOf, restrictionNode));
        }

        if (fields.Count > 0)
        {
            var sequencePredicate = _graph.CreateUriNode(new Uri("urn:atlas:vocab:fieldSequence"));
            // The field sequence holds the Property URIs in the order given, which is the order
            // the type reports its fields in.
            var sequenceHead = AssertRdfList(fields.Select(f => _graph.CreateUriNode(new Uri(f.PropertyUri))));
            _graph.Assert(new Triple(subject, sequencePredicate, sequenceHead));
        }

        // Only the first field flagged as the time axis is recorded, and any later flags are
        // ignored.
        var timeAxis = fields.FirstOrDefault(f => f.IsTimeAxis);
        if (timeAxis != null)
        {
            _graph.Assert(new Triple(subject, _graph.CreateUriNode(new Uri("urn:atlas:vocab:timeAxisField")), _graph.CreateUriNode(new Uri(timeAxis.PropertyUri))));
        }
    }

    /// <summary>
    /// The value is formatted with the invariant culture so the literal stays plain digits whatever
    /// the host locale.
    /// </summary>
    private ILiteralNode NonNegativeIntegerLiteral(int value) =>
        _graph.CreateLiteralNode(value.ToString(CultureInfo.InvariantCulture), new Uri("http://www.w3.org/2001/XMLSchema#nonNegativeInteger"));

    // Asserts the items as an RDF list of blank cells and returns its head (rdf:nil when empty).
    private INode AssertRdfList(IEnumerable<INode> items)
    {
        var first = _graph.CreateUriNode(new Uri(RdfFirst));
        var rest = _graph.CreateUriNode(new Uri(RdfRest));
        var nil = _graph.CreateUriNode(new Uri(RdfNil));

        var nodes = items.ToList();
        // An empty input asserts nothing and returns rdf:nil.
        if (nodes.Count == 0) return nil;

        // Example with three items: cell0 gets rdf:first item0 and rdf:rest cell1; cell1 gets
        // item1 and rest cell2; cell2 gets item2 and rest rdf:nil.
        var cells = nodes.Select(_ => (INode)_graph.CreateBlankNode()).ToList();
        for (var i = 0; i < nodes.Count; i++)
        {
            _graph.Assert(new Triple(cells[i], first, nodes[i]));
            _graph.Assert(new Triple(cells[i], rest, i + 1 < cells.Count ? cells[i + 1] : nil));
        }
        return cells[0];
    }

    private void RetractCompoundType(string compoundUri)
    {
        var subject = _graph.GetUriNode(new Uri(compoundUri));
        if (subject != null)
        {
            var fieldSequence = _graph.CreateUriNode(new Uri("urn:atlas:vocab:fieldSequence"));
            // List heads are collected before RetractBySubjectUri, because that call removes the
            // fieldSequence triple that points to them.
            foreach (var head in _graph.GetTriplesWithSubjectPredicate(subject, fieldSequence).Select(t => t.Object).ToList())
                RetractRdfList(head);
        }
        RetractBySubjectUri(compoundUri);
    }

    // Retracts the blank cells of an RDF list, stopping at the first non-blank node
    // or at a cell already visited.
    private void RetractRdfList(INode head)
    {
        var rest = _graph.CreateUriNode(new Uri(RdfRest));
        var visited = new HashSet<INode>();

        var node = head;
        // The visited set stops a cyclic rdf:rest chain from looping forever. The loop also ends
        // at rdf:nil or any other URI node, since only blank cells are removed.
        while (node is IBlankNode && visited.Add(node))
        {
            // The next cell is read before this cell's triples are retracted, because retracting
            // them removes the rdf:rest link.
            var next = _graph.GetTriplesWithSubjectPredicate(node, rest).Select(t => t.Object).FirstOrDefault();
            foreach (var triple in _graph.GetTriplesWithSubject(node).ToList())
                _graph.Retract(triple);
            if (next == null) break;
            node = next;
        }
    }
}
