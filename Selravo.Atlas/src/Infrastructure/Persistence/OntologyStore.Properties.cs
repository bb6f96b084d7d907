using System.Globalization;
using SemanticTriple = global::VDS.RDF.Triple;
using SemanticUriNode = global::VDS.RDF.IUriNode;
using SemanticLiteralNode = global::VDS.RDF.ILiteralNode;
using SemanticBlankNode = global::VDS.RDF.IBlankNode;
using SemanticNode = global::VDS.RDF.INode;
using VDS.RDF.Ontology;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Persistence;

public partial class OntologyStore : IOntologyStore
{
    /// <summary>
    /// Walks a compound type's own fields plus its first compound-typed
    /// <c>rdfs:subClassOf</c> parent (recursively), merging into a single field list.
    /// Inherited fields come first; field name is the dedupe key (the descendant's
    /// field wins on collision). A type already in <paramref name="visiting"/> does not
    /// walk its parents again.
    /// <para>
    /// Throws if the type declares, or ends up with, more than one time-axis field.
    /// </para>
    /// </summary>
    private CompoundPropertyType BuildCompoundType(
        string subjectUri,
        HashSet<string> visiting,
        IReadOnlyDictionary<string, PropertyDefinition>? propLookup = null)
    {
        // May be null when the type has no triples yet; the own axis list is then empty and the
        // type has no time axis of its own.
        var subject = _graph.GetUriNode(new Uri(subjectUri));

        // 1. Resolve atlas:timeAxisField declared on this compound. The referenced member
        //    is the field flagged as the time axis. Multiple references are a type-author
        //    error and fail loud rather than picking silently.
        var ownAxisFieldUris = (subject == null
            ? new List<string>()
            : ReadUriValues(subject, "urn:atlas:vocab:timeAxisField").Distinct(StringComparer.Ordinal).ToList());
        // Checked before any parent walk, so a bad declaration fails even when the parent would
        // also fail.
        if (ownAxisFieldUris.Count > 1)
        {
            throw new InvalidOperationException(
                $"Compound type '{subjectUri}' declares more than one atlas:timeAxisField; at most one is allowed.");
        }

        // Null when no axis is declared; the ordinal comparison below then marks no field as the
        // time axis.
        var axisFieldUri = ownAxisFieldUris.FirstOrDefault();

        // Fields whose URI does not resolve to a known property are dropped rather than kept
        // untyped; a field with no range gets an empty type URI.
        var fields = GetOwnCompoundFieldUris(subjectUri)
            .Select(fieldUri => (FieldUri: fieldUri, Property: ResolveFieldProperty(fieldUri, propLookup)))
            .Where(x => x.Property is not null)
            .Select(x => new CompoundField(
                Name: LocalName(x.FieldUri),
                TypeUri: x.Property!.Range ?? string.Empty,
                IsTimeAxis: string.Equals(x.FieldUri, axisFieldUri, StringComparison.Ordinal),
                PropertyUri: x.FieldUri))
            .ToList();

        // 2. Walk the parent (the first compound-typed superclass).
        if (visiting.Add(subjectUri))
        {
            // Find atlas:CompoundPropertyType superclasses (one step) — typically a single
            // primary parent, but the chain could include Selravo-namespaced bridges.
            var parentUri = GetDirectSuperClasses(subjectUri)
                .FirstOrDefault(s => s != subjectUri
                                     && s != "urn:atlas:vocab:CompoundPropertyType"
                                     && IsSubClassOf(s, "urn:atlas:vocab:CompoundPropertyType"));
            if (parentUri is not null)
            {
                // The same visiting set is passed down, so a cycle in the subclass chain stops at
                // a type already seen instead of recursing forever.
                var parent = BuildCompoundType(parentUri, visiting, propLookup);
                // Parent fields come first; same-Name fields in the descendant override
                // and land at the descendant's position.
                var parentFields = parent.Fields;
                // Names are compared ordinally, so fields differing only in case both survive.
                var ownNames = fields.Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
                // With parent fields [a, t] and own fields [t, b], the result is [a, t, b], with t
                // taken from the descendant.
                fields = parentFields
                    .Where(f => !ownNames.Contains(f.Name))
                    .Concat(fields)
                    .ToList();
            }
        }

        // CreateUriNode is used here, not GetUriNode, because a type with no triples still needs a
        // node to query; such a node simply yields no restrictions.
        var subjectNode = _graph.CreateUriNode(new Uri(subjectUri));
        var overrides = ReadFieldRestrictions(subjectNode);
        if (overrides.Count > 0)
        {
            // Type overrides from field restrictions apply after the merge, so they can retype
            // inherited fields as well as own ones, matched by field name.
            fields = fields
                             .Select(f => overrides.TryGetValue(f.Name, out var typeUri)
                                     ? f with { TypeUri = typeUri }
                                     : f)
                             .ToList();
        }

        // Re-validate after the inheritance merge: a descendant could theoretically
        // re-introduce an axis field that shadowed the parent's. The earlier scan saw
        // one mark; the merged list may have more.
        if (fields.Count(f => f.IsTimeAxis) > 1)
        {
            // Inherited fields keep the IsTimeAxis flag their own type gave them, so a parent axis
            // plus a different own axis reaches this check.
            throw new InvalidOperationException(
                $"Compound type '{subjectUri}' declares more than one atlas:timeAxisField; at most one is allowed.");
        }

        var sourceLibrary = ResolveSourceLibrary(subjectUri);

        return new CompoundPropertyType(subjectUri, fields, sourceLibrary);
    }

    /// <summary>
    /// Resolves a compound field URI to its <see cref="PropertyDefinition"/>.
    /// When a pre-built lookup is supplied (the <see cref="GetProperties"/> enumeration
    /// path) this is a dictionary hit instead of a graph lookup.
    /// </summary>
    private PropertyDefinition? ResolveFieldProperty(
        string fieldUri,
        IReadOnlyDictionary<string, PropertyDefinition>? propLookup) =>
        propLookup is null ? GetPropertyCore(fieldUri) : propLookup.GetValueOrDefault(fieldUri);

    /// <summary>
    /// Enumerates every property currently asserted in the ontology graph, shaped as a
    /// <see cref="PropertyDefinition"/>. Driven from the RDF itself (<c>owl:ObjectProperty</c>
    /// for object properties, <c>owl:DatatypeProperty</c> for datatype properties) — the
    /// graph is the source of truth; no static catalog is consulted. The result is
    /// memoized on the instance.
    /// </summary>
    public IEnumerable<PropertyDefinition> GetProperties() =>
        _propertiesMemo ?? (_propertiesMemo = AttachOpenLeaves([.. BuildProperties()]));

    /// <summary>
    /// Single-property counterpart of <see cref="AttachOpenLeaves"/>: populates only
    /// <see cref="PropertyDefinition.OpenLeaves"/> when the property has a compound range
    /// or a union of at least two members; no other field is touched.
    /// </summary>
    private PropertyDefinition? WithOpenLeaves(PropertyDefinition? def)
    {
        if (def is null || (def.CompoundRange is null
                            && def.UnionMembers is not { Count: >= 2 }))
        {
            return def;
        }

        // Delegates to the shared deferral logic with graph lookups; no per-call memos are built
        // for a single property.
        var leaves = PropertyDeferral.OpenLeaves(this, def.Uri);
        // An empty result leaves OpenLeaves untouched rather than setting an empty list.
        return leaves.Count == 0 ? def : def with { OpenLeaves = leaves };
    }

    private List<PropertyDefinition> AttachOpenLeaves(
        List<PropertyDefinition> properties)
    {
        // Only properties with a compound range or a multi-member union participate.
        var lookup = properties.ToDictionary(p => p.Uri, StringComparer.Ordinal);

        // Per-call memos for resolved compounds and compound field ranges.
        var compounds = new Dictionary<string, CompoundPropertyType?>(StringComparer.Ordinal);
        // Keyed by the (compound, field) pair because the same field name can carry different
        // ranges on different compounds.
        var fieldRanges = new Dictionary<(string Compound, string Field), IReadOnlyList<string>>();

        for (var i = 0; i < properties.Count; i++)
        {
            var def = properties[i];
            // Must stay the same condition as in WithOpenLeaves, so the list and single lookup
            // paths agree on which properties get leaves.
            if (def.CompoundRange is null && def.UnionMembers is not { Count: >= 2 })
            {
                continue;
            }

            // Both resolvers fill their memos on the first miss, including null for a non-compound
            // URI, so each type is built at most once per call.
            var leaves = PropertyDeferral.Compute(
                def.UnionMembers ?? [],
                def.CompoundRange,
                uri => compounds.TryGetValue(uri, out var hit)
                    ? hit
                    : compounds[uri] = IsSubClassOf(uri,
                        "urn:atlas:vocab:CompoundPropertyType")
                        ? BuildCompoundType(uri, lookup)
                        : null,
                (compound, field) => fieldRanges.TryGetValue((compound, field), out var hit)
                    ? hit
                    : fieldRanges[(compound, field)] =
                        [.. GetCompoundFieldRange(compound, field)]);

            if (leaves.Count > 0)
            {
                // The record is replaced in place; the list is the one the caller memoizes, so the
                // index must stay aligned with the lookup built above.
                properties[i] = def with { OpenLeaves = leaves };
            }
        }

        return properties;
    }

    private IEnumerable<PropertyDefinition> BuildProperties()
    {
        // Collected once up front so the loop tests set membership instead of querying the graph
        // per property.
        var systemInverseProperties = GetSystemInversePropertyNodes();
        var attachmentIndex = BuildAttachmentIndex();
        var compoundFieldIndex = BuildCompoundFieldIndex();

        foreach (var owlProp in _graph.OwlObjectProperties)
        {
            // Traversal and inverse properties are system plumbing and never appear in the
            // catalogue; GetPropertyCore applies the same two exclusions.
            if (IsSystemTraversalProperty(owlProp.Resource))
            {
                continue;
            }

            if (systemInverseProperties.Contains(owlProp.Resource))
            {
                continue;
            }

            yield return BuildPropertyDefinition(
                owlProp, isObjectProperty: true, attachmentIndex, compoundFieldIndex);
        }

        // Datatype properties skip both filters, so only object properties can be hidden as
        // traversal or inverse.
        foreach (var owlProp in _graph.OwlDatatypeProperties)
        {
            yield return BuildPropertyDefinition(
                owlProp, isObjectProperty: false, attachmentIndex, compoundFieldIndex);
        }
    }

    /// <summary>
    /// Only URI nodes can match; a blank-node property is never treated as a traversal property.
    /// </summary>
    private static bool IsSystemTraversalProperty(SemanticNode resource) =>
        resource is SemanticUriNode u
        && u.Uri.ToString().EndsWith("/traversal", StringComparison.Ordinal);

    private HashSet<SemanticNode> GetSystemInversePropertyNodes()
    {
        var inverseSubject = _graph.CreateUriNode(new Uri("urn:atlas:vocab:inverseProperty"));
        var nodes = new HashSet<SemanticNode>();
        foreach (var triple in _graph.GetTriplesWithPredicate(inverseSubject))
        {
            // The objects of atlas:inverseProperty are the hidden properties, not the subjects.
            nodes.Add(triple.Object);
        }
        return nodes;
    }

    private bool IsSystemInverseProperty(SemanticNode resource)
    {
        var inverseSubject = _graph.CreateUriNode(new Uri("urn:atlas:vocab:inverseProperty"));
        // Per-node form of the set built in GetSystemInversePropertyNodes, used on the
        // single-lookup path.
        return _graph.GetTriplesWithPredicateObject(inverseSubject, resource).Any();
    }

    /// <summary>
    /// Looks up a single property by its full URI across both the object-property and
    /// datatype-property populations. Object properties are searched first; if no object
    /// property's Resource URI matches, falls back to datatype properties. Returns null
    /// when neither group contains a match.
    /// </summary>
    public PropertyDefinition? GetProperty(string uri) =>
        WithOpenLeaves(GetPropertyCore(uri));

    private PropertyDefinition? GetPropertyCore(string uri)
    {
        // CreateOntologyProperty is used only to get a comparable node; matching is done against
        // the typed property lists below.
        var propNode = _graph.CreateOntologyProperty(new Uri(uri)).Resource;
        var objectMatch = _graph.OwlObjectProperties
            .FirstOrDefault(p => p.Resource.Equals(propNode));
        // A hidden object property does not end the search; the datatype group is still checked
        // for the same URI.
        if (objectMatch is not null && !IsSystemTraversalProperty(objectMatch.Resource)
                                    && !IsSystemInverseProperty(objectMatch.Resource))
        {
            // No prebuilt indexes are passed, so BuildPropertyDefinition works from the graph
            // directly.
            return BuildPropertyDefinition(objectMatch, isObjectProperty: true, null, null);
        }

        var datatypeMatch = _graph.OwlDatatypeProperties
            .FirstOrDefault(p => p.Resource.Equals(propNode));
        if (datatypeMatch is not null)
        {
            return BuildPropertyDefinition(datatypeMatch, isObjectProperty: false, null, null);
        }
        
        return null;
    }
    
    /// <summary>
    /// Returns true when <paramref name="uri"/> appears in either the object-property
    /// or datatype-property group. Convenience wrapper around <see cref="GetPropertyCore"/>
    /// kept for callers that only need a presence check.
    /// </summary>
    public bool PropertyExists(string uri) => GetPropertyCore(uri) != null;

    /// <summary>
    /// Yields the members of every <c>owl:unionOf</c> list hanging off a blank-node
    /// <c>rdfs:range</c> of <paramref name="propertyUri"/>. Yields nothing when the
    /// property, <c>rdfs:range</c> or <c>owl:unionOf</c> is not in the graph.
    /// </summary>
    public IEnumerable<string> GetPropertyRangeUnion(string propertyUri)
    {
        // GetUriNode returns null for a URI absent from the graph, which ends enumeration without
        // creating nodes.
        var propertyNode = _graph.GetUriNode(new Uri(propertyUri));
        if (propertyNode is null)
        {
            yield break;
        }

        var rangePredicate = _graph.GetUriNode(new Uri(RdfsRange));
        if (rangePredicate is null)
        {
            yield break;
        }

        var owlUnionOf = _graph.GetUriNode(new Uri(OwlUnionOf));
        if (owlUnionOf is null)
        {
            yield break;
        }

        foreach (var rangeTriple in _graph.GetTriplesWithSubjectPredicate(propertyNode, rangePredicate))
        {
            // Only blank-node ranges can hold a union; a named-class range is skipped.
            if (rangeTriple.Object is not SemanticBlankNode rangeNode)
            {
                continue;
            }

            foreach (var unionTriple in _graph.GetTriplesWithSubjectPredicate(rangeNode, owlUnionOf))
            {
                if (unionTriple.Object is null)
                {
                    continue;
                }

                foreach (var member in TraverseRdfList(unionTriple.Object))
                {
                    // Empty members from list traversal are dropped instead of being yielded.
                    if (!string.IsNullOrEmpty(member))
                    {
                        yield return member;
                    }
                }
            }
        }
    }

    public void AddProperty(PropertyDefinition property)
    {
        // Enum-vocabulary validation runs BEFORE graph mutation: a rejected declaration
        // must leave the graph untouched.
        ValidateEnumBindings(property);

        // Upsert semantics: the previous definition's range, configuration and outgoing
        // triples are retracted first, so the replacement does not land next to the old
        // definition as a second set of objects.
        RetractPropertyRangeBlank(property.Uri);
        // Retraction order keeps the range blank node and config subgraph reachable from the
        // property until each is removed, before the property's own triples go.
        RetractPropertyConfigGraph(property.Uri);
        // Removes every triple with the property as subject, including type, label and range, so
        // each declaration replaces all of them.
        RetractBySubjectUri(property.Uri);

        var createProp = _graph.CreateOntologyProperty(new Uri(property.Uri));

        // The type is rewritten on each call, so a property can switch between object and datatype
        // kinds by redeclaration.
        var typeUri = property.IsObjectProperty ? OwlObjectProperty : OwlDatatypeProperty;
        createProp.AddType(_graph.CreateOntologyResource(new Uri(typeUri)));

        if (!string.IsNullOrEmpty(property.Label))
        {
            createProp.AddLabel(property.Label);
        }

        if (!string.IsNullOrEmpty(property.Comment))
        {
            createProp.AddComment(property.Comment);
        }

        // An inline compound range with field-type overrides gets an intersection range;
        // a union of two or more members gets a union range; a single member or a plain
        // range becomes a direct rdfs:range.
        if (property.CompoundRange is { FieldTypeOverrides.Count: > 0 } inline)
        {
            // Field-type overrides take precedence over any RangeUnion or Range, which are then
            // not written.
            AssertInlineIntersectionRange(property.Uri, inline);
        }
        else if (DistinctUnionMembers(property.RangeUnion) is { Count: >= 2 } datatypeUnion)
        {
            AssertDatatypeUnionRange(property.Uri, datatypeUnion);
        }
        else if (DistinctUnionMembers(property.RangeUnion) is { Count: 1 } singleMember)
        {
            // A one-member union is stored as a plain range, so reading it back gives Range, not a
            // union.
            createProp.AddRange(_graph.CreateOntologyClass(new Uri(ExpandCurie(singleMember[0]))));
        }
        else if (!string.IsNullOrEmpty(property.Range))
        {
            createProp.AddRange(_graph.CreateOntologyClass(new Uri(ExpandCurie(property.Range))));
        }

        if (!string.IsNullOrEmpty(property.SubPropertyOf))
        {
            createProp.AddSuperProperty(new Uri(property.SubPropertyOf));
        }

        // With an intersection range the enum binding is not written as atlas:enumType.
        if (!string.IsNullOrEmpty(property.EnumType)
            // The separate predicate is only for a property without an inline
            // intersection range.
            && property.CompoundRange is not { FieldTypeOverrides.Count: > 0 })
        {
            _graph.Assert(new SemanticTriple(
                _graph.CreateUriNode(new Uri(property.Uri)),
                _graph.CreateUriNode(new Uri("urn:atlas:vocab:enumType")),
                _graph.CreateUriNode(new Uri(property.EnumType))));
        }

        // Runs even when AttachedTypes is empty, so that case is reconciled too.
        ReconcileAttachmentRestrictions(property.Uri, property.AttachedTypes);

        if (property.DefaultConfig is not null)
        {
            EmitPropertyConfig(property.Uri, property.DefaultConfig);
        }

        // Marked only after every assertion; an exception earlier leaves the store not marked
        // dirty.
        MarkDirty();
    }

    /// <summary>
    /// Emits the declaration-time <c>atlas:hasPropertyConfig</c> subgraph for
    /// <paramref name="propertyUri"/>: the hosting node plus its
    /// <c>atlas:PropertyConfiguration</c> with a typed <c>atlas:strategy</c> child.
    /// </summary>
    private void EmitPropertyConfig(string propertyUri, PropertyConfiguration config)
    {
        // Config and strategy URIs derive from the property URI, so a redeclaration reuses the
        // same nodes; RetractPropertyConfigGraph in AddProperty clears them first.
        var configUri = propertyUri + "/defaultConfig";
        var strategyUri = configUri + "/strategy";
        AssertUriTriple(propertyUri, "urn:atlas:vocab:hasPropertyConfig", configUri);
        AssertUriTriple(configUri, RdfType, "urn:atlas:vocab:PropertyConfiguration");
        AssertUriTriple(configUri, "urn:atlas:vocab:configuresProperty", propertyUri);
        AssertUriTriple(configUri, "urn:atlas:vocab:strategy", strategyUri);

        // A strategy type not listed here gets the config and strategy link but no rdf:type on the
        // strategy node.
        switch (config.Strategy)
        {
            case BoundStrategy bound:
                AssertUriTriple(strategyUri, RdfType, "urn:atlas:vocab:BoundStrategy");
                // A null binding path is stored as an empty literal so the predicate is always
                // present.
                AssertLiteralTriple(strategyUri, "urn:atlas:vocab:bindingPath", bound.BindingPath ?? "");
                break;
            case StaticStrategy stat:
                AssertUriTriple(strategyUri, RdfType, "urn:atlas:vocab:StaticStrategy");
                AssertLiteralValueTriple(strategyUri, "urn:atlas:vocab:staticValue", stat.Value);
                break;
            case CalculatedStrategy calc:
                AssertUriTriple(strategyUri, RdfType, "urn:atlas:vocab:CalculatedStrategy");
                AssertUriTriple(strategyUri, "urn:atlas:vocab:function", calc.FunctionUri);
                EmitCalculatedArguments(strategyUri, calc.Arguments);
                break;
            case NullStrategy:
                AssertUriTriple(strategyUri, RdfType, "urn:atlas:vocab:NullStrategy");
                break;
        }
    }

    /// <summary>
    /// Emits a calculated strategy's arguments as an RDF list attached to
    /// <paramref name="strategyUri"/> via <c>atlas:arguments</c>. Each element carries its
    /// parameter name, an ordinal and its value source (a literal value or a property
    /// reference with an optional instance).
    /// </summary>
    private void EmitCalculatedArguments(string strategyUri, IReadOnlyList<FunctionArgument> arguments)
    {
        var elements = new List<SemanticNode>(arguments.Count);
        foreach (var arg in arguments)
        {
            // Blank nodes keep each argument owned by this list; they have no identity outside it.
            var node     = _graph.CreateBlankNode();
            elements.Add(node);
            _graph.Assert(new SemanticTriple(
                node,
                _graph.CreateUriNode(new Uri(RdfType)),
                _graph.CreateUriNode(new Uri(arg.ValueSource is PropertyReferenceSource
                                                 ? "urn:atlas:vocab:PropertyRefArgument"
                                                 : "urn:atlas:vocab:LiteralArgument"))));
            _graph.Assert(new SemanticTriple(
                node, _graph.CreateUriNode(new Uri("urn:atlas:vocab:argParameterName")),
                _graph.CreateLiteralNode(arg.ParameterName ?? "")));
            // Order is written as xsd:integer with invariant culture so it parses the same under
            // any locale; list position and argOrder are both kept.
            _graph.Assert(new SemanticTriple(
                node, _graph.CreateUriNode(new Uri("urn:atlas:vocab:argOrder")),
                _graph.CreateLiteralNode(
                    arg.Order.ToString(CultureInfo.InvariantCulture), new Uri(XsdInteger))));

            // A value source of another kind gets its type and name triples but no value triple.
            switch (arg.ValueSource)
            {
                case LiteralValueSource literal:
                    AssertLiteralValueTripleOnNode(node, "urn:atlas:vocab:argLiteralValue",
                        literal.Value);
                    break;
                case PropertyReferenceSource reference:
                    _graph.Assert(new SemanticTriple(
                        node, _graph.CreateUriNode(new Uri("urn:atlas:vocab:argPropertyUri")),
                        _graph.CreateUriNode(new Uri(reference.PropertyUri))));
                    if (!string.IsNullOrEmpty(reference.InstanceUri))
                    {
                        _graph.Assert(new SemanticTriple(
                            node, _graph.CreateUriNode(new Uri("urn:atlas:vocab:argInstanceUri")),
                            _graph.CreateUriNode(new Uri(reference.InstanceUri))));
                    }

                    break;
            }
        }

        // The list head is attached after every element is asserted; an empty argument list still
        // attaches a list.
        _graph.Assert(new SemanticTriple(
            _graph.CreateUriNode(new Uri(strategyUri)),
            _graph.CreateUriNode(new Uri("urn:atlas:vocab:arguments")),
            AssertRdfList(elements)));
    }
}
