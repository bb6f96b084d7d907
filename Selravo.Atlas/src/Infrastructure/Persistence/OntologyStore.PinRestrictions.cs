/*
 * Stores per-class property pins and compound or union property ranges as OWL blank-node
 * structures in the shared `_graph`. Incoming pins are normalized and compared, then checked by
 * ValidatePinForWrite before AssertPinRestriction turns each one into an rdfs:subClassOf
 * owl:Restriction on the class. A pin on the property's own value type (path "") becomes a single
 * restriction. A pin on dotted compound paths becomes an intersection of the base compound with
 * nested restrictions, one per path. Retraction walks these blank-node trees recursively, and
 * RemoveProperty removes pins that name the property before removing the property itself and
 * marking the store dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using VDS.RDF;
using VDS.RDF.Ontology;

namespace Selravo.Atlas.Infrastructure.Persistence;

public partial class OntologyStore : IOntologyStore
{
    // Canonicalize the pin set: keyed by expanded property URI, with both maps
    // sorted ordinally and their values expanded. For a duplicate key the last
    // occurrence wins. Pins left with no type and no enum entries are dropped.
    private static List<PropertyPin> NormalizePins(
        string classUri, IReadOnlyList<PropertyPin> pins)
    {
        // Both the outer map and the slot maps use ordinal sorting, so the output order does not
        // depend on input order. For example, two pins for ex:p that set path "a" to xsd:string
        // and then to xsd:int leave a single slot with "a" mapped to the expanded xsd:int.
        var merged =
            new SortedDictionary<string, (SortedDictionary<string, string> Types,
                SortedDictionary<string, string> Enums)>(StringComparer.Ordinal);
        foreach (var pin in pins)
        {
            // Null pins and pins with an empty property URI are skipped without error.
            if (pin is null || string.IsNullOrEmpty(pin.PropertyUri)) continue;
            // The key is expanded first, so a CURIE and its expanded form merge into one slot
            // whenever ExpandCurie maps them to the same string.
            var propertyUri = ExpandCurie(pin.PropertyUri);
            if (!merged.TryGetValue(propertyUri, out var slot))
            {
                slot = (new SortedDictionary<string, string>(StringComparer.Ordinal),
                    new SortedDictionary<string, string>(StringComparer.Ordinal));
                merged[propertyUri] = slot;
            }
            // FieldTypeOverrides is enumerated without a null check, so it must be non-null, while
            // FieldEnumOverrides may be null.
            foreach (var (path, type) in pin.FieldTypeOverrides)
            {
                // An empty type value is skipped rather than clearing a value set by an earlier
                // pin; only values are expanded, not paths.
                if (string.IsNullOrEmpty(type)) continue;
                slot.Types[path] = ExpandCurie(type);
            }
            if (pin.FieldEnumOverrides != null)
                foreach (var (path, enumUri) in pin.FieldEnumOverrides)
                {
                    if (string.IsNullOrEmpty(enumUri)) continue;
                    slot.Enums[path] = ExpandCurie(enumUri);
                }
        }
        var result = new List<PropertyPin>();
        foreach (var (uri, slot) in merged)
        {
            // A pin whose entries were all empty produces no output. A pin that has enums but no
            // types is still kept, and ValidatePinForWrite later rejects it.
            if (slot.Types.Count == 0 && slot.Enums.Count == 0) continue;
            // Every output pin carries the supplied classUri, and an empty enum map becomes null.
            result.Add(new PropertyPin(uri, classUri, slot.Types,
                slot.Enums.Count > 0 ? slot.Enums : null));
        }
        return result;
    }

    // Same keys with ordinally equal values; a null map equals an empty one.
    private static bool DictEqual(IReadOnlyDictionary<string, string>? a, IReadOnlyDictionary<string, string>? b)
    {
        // Counts treat null as zero. Comparing null with an empty map gives 0 and 0 and then
        // returns true; comparing null with a one-entry map gives 0 and 1 and returns false.
        if ((a?.Count ?? 0) != (b?.Count ?? 0)) return false;
        // Once the counts match, a null side means both maps are empty.
        if (a is null || b is null) return true;
        // Equal counts, plus every key of a present in b with an ordinally equal value, imply that
        // the two key sets are identical.
        return a.All(kv => b.TryGetValue(kv.Key, out var other) && string.Equals(kv.Value, other, StringComparison.Ordinal));
    }

    /// <summary>
    /// Compares the lists without regard to order, matched by PropertyUri, and does not compare
    /// class URIs. ToDictionary throws on a repeated PropertyUri in b, so b is expected to be
    /// unique per property, as NormalizePins output is.
    /// </summary>
    private static bool PinsEqual(IReadOnlyList<PropertyPin> a, IReadOnlyList<PropertyPin> b)
    {
        if (a.Count != b.Count) return false;
        var byUri = b.ToDictionary(p => p.PropertyUri, StringComparer.Ordinal);
        return a.All(p => byUri.TryGetValue(p.PropertyUri, out var other)
            && DictEqual(p.FieldTypeOverrides, other.FieldTypeOverrides)
            && DictEqual(p.FieldEnumOverrides, other.FieldEnumOverrides));
    }

    // Validate a full pin against its property's declared range per ADR 030 decision 7:
    // either the pin holds the property's own value type (path "") alone, or the
    // property is compound-ranged and every path resolves against the base compound.
    // Throws InvalidOperationException on unexpressible input.
    private void ValidatePinForWrite(string classUri, PropertyPin pin)
    {
        var context = $"Type '{classUri}' pin on property '{pin.PropertyUri}'";
        // An empty type map is rejected whatever the enum map holds.
        if (pin.FieldTypeOverrides.Count == 0)
            throw new InvalidOperationException(
                $"{context} carries an enum binding but no type pin (ADR 030 decision 7).");

        // The "" key stands for the property's own value type and must be the only key.
        if (pin.FieldTypeOverrides.ContainsKey(""))
        {
            if (pin.FieldTypeOverrides.Count > 1)
                throw new InvalidOperationException(
                    $"{context} mixes the property's own value type (path \"\") with compound "
                    + "field paths; a property is either union-ranged or compound-ranged.");
        }
        else
        {
            // Without "", every key is a compound field path, so the property must have a compound
            // range. The exception message lists all the pinned paths.
            var compound = GetCompoundRange(pin.PropertyUri)
                ?? throw new InvalidOperationException(
                    $"{context} pins field path(s) '" + string.Join("', '", pin.FieldTypeOverrides.Keys)
                    + "', but the property has no compound range to resolve them against.");
            // The first path that fails to resolve throws, and the paths after it are not checked.
            foreach (var path in pin.FieldTypeOverrides.Keys)
                if (!TryResolvePinPath(compound.BaseCompoundUri, path))
                    throw new InvalidOperationException(
                        $"{context} pins '{path}', which does not resolve to a field of base "
                        + $"compound '{compound.BaseCompoundUri}'.");
        }
        // Enum bindings are checked last, and only when at least one exists, against the
        // already-accepted type paths.
        var enums = pin.FieldEnumOverrides;
        if (enums != null && enums.Count > 0)
            ValidateFieldEnumBindings(context, pin.FieldTypeOverrides, enums);
    }

    // A pin path is dotted (ADR 031 decision 4); every segment must resolve as a field
    // of the type reached from its predecessor, and no intermediate segment may bottom
    // out on a scalar.
    private bool TryResolvePinPath(string baseCompoundUri, string path)
    {
        // For example, "address.city" must first resolve "address" as a field of the base
        // compound. The TypeUri of that field then becomes the compound in which "city" must
        // resolve.
        var segments = path.Split('.');
        var current = baseCompoundUri;
        for (var i = 0; i < segments.Length; i++)
        {
            // Each segment lookup starts from a fresh, empty set.
            if (FindCompoundFieldProperty(current, segments[i], new HashSet<string>(StringComparer.Ordinal)) == null)
                return false;
            // The last segment only has to exist as a field; the type of its field is not
            // inspected.
            if (i == segments.Length - 1)
                return true;
            // An intermediate segment must match a field by ordinal name in GetCompoundType's
            // field list and must carry a non-empty TypeUri, or the path fails.
            var compoundType = GetCompoundType(current);
            var field = compoundType?.Fields.FirstOrDefault(
                f => string.Equals(f.Name, segments[i], StringComparison.Ordinal));
            if (field?.TypeUri is not { Length: > 0 } nested)
                return false;
            current = nested;
        }
        return false;
    }

    // Assert a pin's own rdfs:subClassOf owl:Restriction subject-side: one Restriction
    // per pinned property wrapping the property's own value type (ADR 030 decision
    // 7), or — compound-ranged properties — an intersectionOf [base; nested...] class
    // expression. Precondition: the pin has been validated for write (ValidatePinForWrite).
    private void AssertPinRestriction(string classUri, PropertyPin pin)
    {
        // The compound range is looked up only when there is no own-type path.
        var compound = pin.FieldTypeOverrides.ContainsKey("")
            ? null : GetCompoundRange(pin.PropertyUri);
        // When the pin has neither an own-type path nor a compound range, nothing is asserted and
        // no error is raised.
        if (pin.FieldTypeOverrides.ContainsKey("") || compound != null)
        {
            var subject = _graph.CreateUriNode(new Uri(classUri));
            // Each call mints a new blank node, so calling this twice for the same pin adds a
            // second restriction instead of replacing the first.
            var restriction = _graph.CreateBlankNode();
            _graph.Assert(new Triple(restriction,
                _graph.CreateUriNode(new Uri(RdfType)),
                _graph.CreateUriNode(new Uri(OwlRestriction))));
            _graph.Assert(new Triple(restriction,
                _graph.CreateUriNode(new Uri(OwlOnProperty)),
                _graph.CreateUriNode(new Uri(pin.PropertyUri))));

            VDS.RDF.INode valueType;
            // The "" value goes straight into new Uri without expansion, so it must already be an
            // absolute URI, as NormalizePins produces, or a UriFormatException is thrown.
            if (pin.FieldTypeOverrides.TryGetValue("", out var xsdType))
            {
                valueType = _graph.CreateUriNode(new Uri(xsdType));
                // The property-level enum marker is stamped only for the property's own
                // value type; compound fields carry theirs on the nested restriction
                // (BuildNestedRestrictionForPath).
                if (pin.FieldEnumOverrides != null
                    && pin.FieldEnumOverrides.TryGetValue("", out var enumUri))
                    _graph.Assert(new Triple(restriction,
                        _graph.CreateUriNode(new Uri("urn:atlas:vocab:enumType")),
                        _graph.CreateUriNode(new Uri(enumUri))));
            }
            else
                valueType = BuildIntersectionClassNode(compound!.BaseCompoundUri,
                    pin.FieldTypeOverrides, pin.FieldEnumOverrides);

            _graph.Assert(new Triple(restriction,
                _graph.CreateUriNode(new Uri(OwlAllValuesFrom)), valueType));
            // This class-to-restriction edge is the link that GetClassesDeclaringPins and
            // RetractPinRestrictions follow.
            _graph.Assert(new Triple(subject,
                _graph.CreateUriNode(new Uri(RdfsSubClassOf)), restriction));
        }
    }

    // Retract every pin Restriction this type holds for the property with full blank-node
    // cleanup.
    private void RetractPinRestrictions(string classUri, string propertyUri)
    {
        // A class that never appeared as a node in the graph has no pins to retract.
        var classNode = _graph.GetUriNode(new Uri(classUri));
        if (classNode == null) return;
        var subClassOfNode = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        foreach (var (restriction, _) in FindPinBlanks(classUri, propertyUri))
        {
            // The restriction's subtree is removed first. The subClassOf edge has the class as its
            // subject, so the recursive retraction does not reach it and it is retracted
            // separately.
            RetractBlankNodeRecursive(restriction);
            _graph.Retract(new Triple(classNode, subClassOfNode, restriction));
        }
    }

    /// <summary>
    /// Drops this type's pin for <paramref name="propertyUri"/> unless an ancestor also
    /// pins it.
    /// </summary>
    private void DropPinUnlessAttachedOnAncestor(string classUri, string propertyUri)
    {
        // Returns early when this class holds no pin for the property.
        if (FindPinBlanks(classUri, propertyUri).Count == 0) return;
        // The pin is kept if any ancestor also restricts the property.
        if (IsAttachedOnAncestor(classUri, propertyUri)) return;
        RetractPinRestrictions(classUri, propertyUri);
    }

    // Does any transitive asserted ancestor carry a restriction on the property?
    // Walks the asserted rdfs:subClassOf edges breadth-first.
    private bool IsAttachedOnAncestor(string classUri, string propertyUri)
    {
        // The start class is seeded into seen so that a subclass cycle leading back to it is not
        // walked again. Where(seen.Add) both marks the first-level parents and drops repeats among
        // them.
        var seen = new HashSet<string>(StringComparer.Ordinal) { classUri };
        var frontier = new Queue<string>(GetAssertedSuperClassUris(classUri).Where(seen.Add));
        while (frontier.Count > 0)
        {
            var superUri = frontier.Dequeue();
            // For example, with C ⊑ B ⊑ A and only A restricting p, the queue holds [B]. B fails
            // the check and enqueues A, and A matches, so the result is true.
            if (ReadRestrictionTypes(superUri).RequiredPropertyUris.Contains(propertyUri, StringComparer.Ordinal))
                return true;
            foreach (var next in GetAssertedSuperClassUris(superUri))
                if (seen.Add(next)) frontier.Enqueue(next);
        }
        return false;
    }

    // Remove every pin Restriction that names the retiring property, under any subject
    // class that is not a compound property type, with recursive blank-node cleanup.
    private void RetractPinsNamingProperty(string propertyUri)
    {
        // If the property URI is not in the graph, no restriction can name it.
        var propertyNode = _graph.GetUriNode(new Uri(propertyUri));
        if (propertyNode == null) return;
        var subClassOfNode = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        var onPropertyNode = _graph.CreateUriNode(new Uri(OwlOnProperty));
        // Collect first — RetractBlankNodeRecursive mutates the index under enumeration.
        var pinBlanks = _graph.GetTriplesWithPredicateObject(onPropertyNode, propertyNode)
            .Select(t => t.Subject)
            .OfType<IBlankNode>()
            .Where(IsPinRestriction)
            .ToList();
        foreach (var restriction in pinBlanks)
        {
            foreach (var edge in _graph.GetTriplesWithPredicateObject(subClassOfNode, restriction)
                         .ToList())
            {
                // Edges whose subject is a blank node or a compound property type are skipped, so
                // restrictions held by compound types stay in place.
                if (edge.Subject is not IUriNode classNode
                    || IsSubClassOf(classNode.Uri.ToString(), "urn:atlas:vocab:CompoundPropertyType"))
                    continue;
                RetractBlankNodeRecursive(restriction);
                _graph.Retract(edge);
            }
        }
    }

    // Named classes holding a pin Restriction via rdfs:subClassOf, excluding
    // compound property types.
    private IEnumerable<string> GetClassesDeclaringPins()
    {
        var subClassOfNode = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        var declaring = new HashSet<string>(StringComparer.Ordinal);
        // Scans every rdfs:subClassOf triple in the graph, and the set collapses a class that
        // holds several pins into one entry.
        foreach (var triple in _graph.GetTriplesWithPredicate(subClassOfNode))
        {
            if (triple.Subject is not IUriNode sub) continue;
            if (triple.Object is not IBlankNode b) continue;
            if (!IsPinRestriction(b)) continue;
            declaring.Add(sub.Uri.ToString());
        }
        // Compound property types are filtered out after collection, and ToList fixes the result
        // before the caller enumerates it.
        return declaring.Where(u => !IsSubClassOf(u, "urn:atlas:vocab:CompoundPropertyType")).ToList();
    }

    /// <summary>
    /// Adds a new rdfs:range triple pointing at a fresh intersection class and leaves any existing
    /// range triples in place.
    /// </summary>
    private void AssertInlineIntersectionRange(
        string propertyUri,
        CompoundRangeSpec compound)
    {
        var propNode = _graph.CreateUriNode(new Uri(propertyUri));
        var rdfsRange = _graph.CreateUriNode(new Uri(RdfsRange));
        var valueNode = BuildIntersectionClassNode(compound.BaseCompoundUri, compound.FieldTypeOverrides, compound.FieldEnumOverrides);
        _graph.Assert(new Triple(propNode, rdfsRange, valueNode));
    }

    /// <summary>
    /// Builds a blank owl:Class whose owl:intersectionOf list starts with the base compound. For
    /// example, base B with {"a.b": xsd:int} yields (B, [onProperty fieldA allValuesFrom
    /// [onProperty fieldB allValuesFrom xsd:int]]).
    /// </summary>
    private IBlankNode BuildIntersectionClassNode(
        string baseCompoundUri,
        IReadOnlyDictionary<string, string> fieldTypeOverrides,
        IReadOnlyDictionary<string, string>? fieldEnumOverrides)
    {
        var rdfType = _graph.CreateUriNode(new Uri(RdfType));
        var owlClassNode = _graph.CreateUriNode(new Uri(OwlClass));
        var owlIntersection = _graph.CreateUriNode(new Uri(OwlIntersectionOf));
        var intersectionClassNode = _graph.CreateBlankNode();
        _graph.Assert(new Triple(intersectionClassNode, rdfType, owlClassNode));

        var members = new List<INode> {
            _graph.CreateUriNode(new Uri(baseCompoundUri))
        };

        foreach (var (path, xsdType) in fieldTypeOverrides)
        {
            // A path is dotted (ADR 031 decision 4): each segment nests one restriction
            // and the leaf carries the pinned type. A path that does not resolve adds
            // no member.
            var segments = path.Split('.');
            // The path's enum binding stamps the leaf restriction.
            var enumUri = fieldEnumOverrides != null
                ? fieldEnumOverrides.TryGetValue(path, out var e) ? e : null
                : null;
            // A path that does not resolve returns null and adds no member, so if no path resolves
            // the list holds only the base compound.
            var restrictionNode = BuildNestedRestrictionForPath(
                baseCompoundUri, segments, 0, xsdType, enumUri);
            if (restrictionNode != null) members.Add(restrictionNode);
        }

        // BuildRdfListNodes takes ready-made nodes, whereas BuildRdfList elsewhere takes URI
        // strings.
        var memberList = BuildRdfListNodes(members);
        _graph.Assert(new Triple(intersectionClassNode, owlIntersection, memberList));
        return intersectionClassNode;
    }

    /// <summary>
    /// Builds from the inside out: the innermost restriction is asserted before its parent. Every
    /// null return happens before this level asserts anything, so a null result leaves no partial
    /// triples behind.
    /// </summary>
    private INode? BuildNestedRestrictionForPath(
        string currentCompoundUri,
        IReadOnlyList<string> segments,
        int index,
        string xsdType,
        string? enumUri = null)
    {
        var segment = segments[index];
        var fieldPropUri = FindCompoundFieldProperty(currentCompoundUri, segment,
            new HashSet<string>(StringComparer.Ordinal));
        if (fieldPropUri == null) return null;

        var rdfType = _graph.CreateUriNode(new Uri(RdfType));
        var restrictionClass = _graph.CreateUriNode(new Uri(OwlRestriction));
        var onPropertyNode = _graph.CreateUriNode(new Uri(OwlOnProperty));
        var allValuesNode = _graph.CreateUriNode(new Uri(OwlAllValuesFrom));

        INode filler;
        if (index == segments.Count - 1)
        {
            // The leaf type is expanded here, so a CURIE is accepted on this path.
            filler = _graph.CreateUriNode(new Uri(ExpandCurie(xsdType)));
        }
        else
        {
            var compoundType = GetCompoundType(currentCompoundUri);
            var matching = compoundType?.Fields
                .FirstOrDefault(f => string.Equals(f.Name, segment, StringComparison.Ordinal));
            if (matching == null || string.IsNullOrEmpty(matching.TypeUri)) return null;
            // Recurses into the matched field's TypeUri for the next segment.
            var nestedFiller = BuildNestedRestrictionForPath(matching.TypeUri, segments,
                index + 1, xsdType, enumUri);
            if (nestedFiller == null) return null;
            filler = nestedFiller;
        }

        var restrictionNode = _graph.CreateBlankNode();
        _graph.Assert(new Triple(restrictionNode, rdfType, restrictionClass));
        _graph.Assert(new Triple(restrictionNode, onPropertyNode, _graph.CreateUriNode(new Uri(fieldPropUri))));
        _graph.Assert(new Triple(restrictionNode, allValuesNode, filler));
        // The enum marker rides the innermost restriction.
        if (!string.IsNullOrEmpty(enumUri) && index == segments.Count - 1)
            _graph.Assert(new Triple(
                restrictionNode,
                _graph.CreateUriNode(new Uri("urn:atlas:vocab:enumType")),
                _graph.CreateUriNode(new Uri(enumUri))));
        return restrictionNode;
    }

    // Distinct expanded, non-empty member URIs for the union; empty when no usable
    // URIs remain.
    private static IReadOnlyList<string> DistinctUnionMembers(IReadOnlyList<string>? rangeUnion)
    {
        // Null and empty input both return an empty array.
        if (rangeUnion == null || rangeUnion.Count == 0) return Array.Empty<string>();
        var result = new List<string>();
        foreach (var m in rangeUnion)
        {
            // Blank entries are skipped, and values are trimmed before expansion. Duplicates are
            // detected after expansion with first-seen order kept, so ["xsd:int", " xsd:int ", "",
            // "xsd:string"] yields two URIs.
            if (string.IsNullOrWhiteSpace(m)) continue;
            var expanded = ExpandCurie(m.Trim());
            if (!result.Contains(expanded)) result.Add(expanded);
        }
        return result;
    }

    private void AssertDatatypeUnionRange(string propertyUri, IReadOnlyList<string> memberUris)
    {
        var propertyNode = _graph.CreateUriNode(new Uri(propertyUri));
        var rdfsRange = _graph.CreateUriNode(new Uri(RdfsRange));
        var rdfType = _graph.CreateUriNode(new Uri(RdfType));
        var rdfsDatatypeType = _graph.CreateUriNode(new Uri(RdfsDatatype));
        var owlUnionOf = _graph.CreateUriNode(new Uri(OwlUnionOf));

        var rangeBlank = _graph.CreateBlankNode();
        // The range blank is typed rdfs:Datatype, whereas AssertUnionClassFiller types its blank
        // owl:Class.
        _graph.Assert(new Triple(rangeBlank, rdfType, rdfsDatatypeType));
        _graph.Assert(new Triple(propertyNode, rdfsRange, rangeBlank));

        var memberList = BuildRdfList(memberUris);
        _graph.Assert(new Triple(rangeBlank, owlUnionOf, memberList));
    }

    // A union filler: the anonymous class node owl:Class ; owl:unionOf (…) asserted as
    // the object of (subject, predicate). Mirrors AssertDatatypeUnionRange's shape for
    // the filler position.
    private void AssertUnionClassFiller(INode subject, INode predicate, IReadOnlyList<string> memberUris)
    {
        var rdfType = _graph.CreateUriNode(new Uri(RdfType));
        var owlClass = _graph.CreateUriNode(new Uri(OwlClass));
        var owlUnionOf = _graph.CreateUriNode(new Uri(OwlUnionOf));

        var fillerBlank = _graph.CreateBlankNode();
        _graph.Assert(new Triple(fillerBlank, rdfType, owlClass));
        // The subject-to-filler link is asserted before the union list is attached.
        _graph.Assert(new Triple(subject, predicate, fillerBlank));

        var memberList = BuildRdfList(memberUris);
        _graph.Assert(new Triple(fillerBlank, owlUnionOf, memberList));
    }

    private void RetractPropertyRangeBlank(string propertyUri)
    {
        var propertyNode = _graph.GetUriNode(new Uri(propertyUri));
        if (propertyNode == null) return;
        var rdfsRange = _graph.CreateUriNode(new Uri(RdfsRange));
        var owlIntersection = _graph.CreateUriNode(new Uri(OwlIntersectionOf));
        var owlUnionOf = _graph.CreateUriNode(new Uri(OwlUnionOf));

        // The triples are collected into a list first because the loop retracts triples from the
        // graph. Only blank-node ranges are handled, and URI-valued ranges are skipped.
        var rangeTriples = _graph.GetTriplesWithSubjectPredicate(propertyNode, rdfsRange).ToList();
        foreach (var rangeTriple in rangeTriples)
        {
            if (rangeTriple.Object is not IBlankNode intersectionClassNode) continue;

            // An intersection list is looked for first, and a union list is used only when there
            // is no intersection list.
            var listNode = _graph.GetTriplesWithSubjectPredicate(intersectionClassNode, owlIntersection)
                .Select(t => t.Object).FirstOrDefault();
            listNode ??= _graph.GetTriplesWithSubjectPredicate(intersectionClassNode, owlUnionOf)
                .Select(t => t.Object).FirstOrDefault();
            if (listNode != null)
            {
                // Member blank nodes, such as nested restrictions, are removed recursively before
                // the list cells themselves. URI members are ignored by RetractBlankNodeRecursive.
                var internalNodes = TraverseRdfListNodes(listNode).ToList();
                foreach (var node in internalNodes) RetractBlankNodeRecursive(node);
                RetractRdfList(listNode);
            }

            // Drop the range class node's own triples.
            foreach (var t in _graph.GetTriplesWithSubject(intersectionClassNode).ToList())
                _graph.Retract(t);
        }
    }

    private void RetractBlankNodeRecursive(INode node)
    {
        // URI and literal nodes are left alone, so only anonymous structure is removed.
        if (node is not IBlankNode) return;
        var triples = _graph.GetTriplesWithSubject(node).ToList();
        foreach (var triple in triples)
        {
            // A triple whose object is the node itself is not followed, which prevents endless
            // recursion on a self-loop. Each nested blank subtree is cleared before the triple
            // that points to it is retracted.
            if (triple.Object is IBlankNode nestedBlank && !nestedBlank.Equals(node))
                RetractBlankNodeRecursive(nestedBlank);
            _graph.Retract(triple);
        }
    }

    /// <summary>
    /// Runs as an iterator, so nothing executes until the result is enumerated, and an unknown
    /// property yields nothing. Both kinds of dependent are reported with the same kind strings.
    /// </summary>
    public IEnumerable<PropertyDependent> GetPropertyDependents(string uri)
    {
        if (GetProperty(uri) == null) yield break;

        // Pin subjects: every local type whose pin carries this property.
        foreach (var classUri in GetClassesAttachedToProperty(uri))
            yield return new PropertyDependent(classUri, "type", "type-declares-property");

        // Compounds linking this as a range field.
        foreach (var compoundUri in GetCompoundsLinkingFieldProperty(uri))
            yield return new PropertyDependent(compoundUri, "type", "type-declares-property");
    }

    public void RemoveProperty(string uri)
    {
        // Pins are found through owl:onProperty triples in which the property is the object. They
        // are removed before RetractBySubjectUri is called for the property itself, and MarkDirty
        // runs last, after the graph has changed.
        RetractPinsNamingProperty(uri);
        RetractBySubjectUri(uri);
        MarkDirty();
    }
}
