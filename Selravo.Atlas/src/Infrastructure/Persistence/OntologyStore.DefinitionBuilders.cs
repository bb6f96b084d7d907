/*
 * Builds node, property, function and relationship definition records by reading triples from the
 * shared `_graph`. Node definitions take their properties from hasProp restrictions collected
 * breadth-first over asserted superclasses, or from compound field properties when the class is
 * compound-marked. Function definitions follow the fn:expects and fn:returns lists, the
 * fn:function to fn:implementation link and the anchor edges. Relationship definitions read Source
 * and Target restrictions, then fall back to values inherited breadth-first from ancestors, never
 * walking through the two root bases. Callers that already hold lookups or indexes can pass them
 * in to avoid repeated graph queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using VDS.RDF;
using VDS.RDF.Ontology;

namespace Selravo.Atlas.Infrastructure.Persistence
{
    public partial class OntologyStore : IOntologyStore
    {
        /// <summary>
        /// The optional marker sets decide the kind by membership alone when supplied; only a null
        /// set falls back to an ancestor check through IsSubClassOf. A supplied `propLookup` is
        /// reused for each property it contains.
        /// </summary>
        private NodeDefinition BuildNodeDefinition(
            string subjectUri,
            IReadOnlyDictionary<string, PropertyDefinition>? propLookup = null,
            IReadOnlySet<string>? enumMarkedUris = null,
            IReadOnlySet<string>? compoundMarkedUris = null)
        {
            var label = GetLiteralValue(subjectUri, RdfsLabel);
            var comment = GetLiteralValue(subjectUri, RdfsComment);
            // Yields the first asserted superclass other than NodeBase, or null when NodeBase is
            // the only one or none is asserted.
            var extendsUri = GetAssertedSuperClassUris(subjectUri).FirstOrDefault(u => u != "urn:atlas:vocab:NodeBase");
            // A non-null set is authoritative: a URI missing from it gives false without
            // consulting the graph.
            var isEnum     = enumMarkedUris?.Contains(subjectUri) ?? IsSubClassOf(subjectUri, "urn:atlas:vocab:EnumerationType");
            var isCompound = compoundMarkedUris?.Contains(subjectUri) ?? IsSubClassOf(subjectUri, "urn:atlas:vocab:CompoundPropertyType");
            // Enum takes precedence, so a class marked both enumeration and compound becomes Enum,
            // not DataType.
            var nodeKind = isEnum ? NodeKind.Enum : isCompound ? NodeKind.DataType : NodeKind.Entity;

            // Compound classes list their field properties; Enum and Entity classes list hasProp
            // restrictions gathered from their ancestors too.
            var propertyDefinitions = GetNodeProperties(subjectUri, isCompoundMarked: isCompound, propLookup: propLookup).ToList();

            var sourceLibrary = ResolveSourceLibrary(subjectUri);

            // The time axis applies only to DataType nodes and names the first compound field
            // flagged IsTimeAxis; every other kind gets null.
            var timeAxisProperty = nodeKind == NodeKind.DataType
                ? BuildCompoundType(subjectUri, propLookup).Fields
                    .FirstOrDefault(f => f.IsTimeAxis)?.Name
                : null;

            var isAbstractStr = GetLiteralValue(subjectUri, "urn:atlas:vocab:isAbstract");
            // Only a literal that bool.TryParse accepts as true, such as "true" or "True", marks
            // the node abstract; a missing or unparseable literal gives false.
            var isAbstract    = bool.TryParse(isAbstractStr, out var _ia) && _ia;

            // pins are parsed only for Entity nodes
            var pins = nodeKind == NodeKind.Entity ? ReadEffectivePinsRaw(subjectUri) : new List<PropertyPin>();

            return new NodeDefinition(subjectUri, label, comment, extendsUri, propertyDefinitions, SourceLibrary: sourceLibrary, Kind: nodeKind, TimeAxisProperty: timeAxisProperty, IsAbstract: isAbstract, PropertyPins: pins);
        }

        /// <summary>
        /// Any entry-point prefix match returns null at once, before library prefixes are
        /// considered. Otherwise the longest matching library prefix wins: for a URI matching both
        /// "urn:a:" and "urn:a:b:", the label of "urn:a:b:" is returned. Because the comparison is
        /// strict, the first of two equal-length matches is kept. No match returns null.
        /// </summary>
        public string? ResolveSourceLibrary(string classUri)
        {
            foreach (var prefix in _entryPointPrefixes)
            {
                if (classUri.StartsWith(prefix, StringComparison.Ordinal))
                    return null;
            }

            string? bestLabel = null;
            var bestLength = 0;
            foreach (var (prefix, label) in _libraryPrefixes)
            {
                if (classUri.StartsWith(prefix, StringComparison.Ordinal) && prefix.Length > bestLength)
                {
                    bestLabel = label;
                    bestLength = prefix.Length;
                }
            }
            return bestLabel;
        }

        /// <summary>
        /// An iterator, so nothing is read from the graph until enumeration starts; both URI lists
        /// are then computed before the branch runs. Entries in `propLookup` win, and anything else
        /// is built fresh as a non-object property with no indexes, which makes
        /// BuildPropertyDefinition query the graph for attachments.
        /// </summary>
        private IEnumerable<PropertyDefinition> GetNodeProperties(
            string classUri,
            bool isCompoundMarked,
            IReadOnlyDictionary<string, PropertyDefinition>? propLookup = null)
        {
            var hasProp = GetAllRestrictions(classUri);
            var compoundFieldUris = GetCompoundFieldPropertyUris(classUri);

            if (isCompoundMarked)
            {
                // Compound grounding: return fields, not outbound edges
                foreach (var uri in compoundFieldUris)
                {
                    // Field property URIs come from GetCompoundFieldPropertyUris for this class,
                    // in the order that method returns them.
                    var prop = propLookup?.GetValueOrDefault(uri)
                              ?? BuildPropertyDefinition(_graph.CreateOntologyProperty(new Uri(uri)), false);
                    yield return prop;
                }
            }
            else
            {
                // EnumerationType subclasses must not expose hasProp edges
                var isEnum = IsSubClassOf(classUri, "urn:atlas:vocab:EnumerationType");
                // The order follows GetAllRestrictions: the class's own restrictions first, then
                // its ancestors' restrictions, each property once.
                foreach (var uri in hasProp)
                {
                    var prop = propLookup?.GetValueOrDefault(uri)
                              ?? BuildPropertyDefinition(_graph.CreateOntologyProperty(new Uri(uri)), false);
                    // Enumeration subclasses keep their properties but have range, range union and
                    // open leaves removed.
                    if (isEnum)
                        prop = prop with { Range = null, UnionMembers = null, OpenLeaves = null };
                    yield return prop;
                }
            }
        }

        /// <summary>
        /// Each index argument has three cases. A null index queries the graph. A non-null index
        /// holding the URI uses its list. A non-null index lacking the URI gives an empty list,
        /// with no graph query.
        /// </summary>
        private PropertyDefinition BuildPropertyDefinition(
            OntologyProperty prop,
            bool isObjectProperty,
            IReadOnlyDictionary<string, List<string>>? attachmentIndex = null,
            IReadOnlyDictionary<string, List<string>>? compoundFieldIndex = null)
        {
            var uri = ((IUriNode)prop.Resource).Uri.ToString();
            var label = prop.Label.FirstOrDefault()?.Value;
            var comment = prop.Comment.FirstOrDefault()?.Value;
            // For example, a non-null `attachmentIndex` with no entry for this URI yields no
            // attached classes, even if the graph has some.
            var attachedClasses = attachmentIndex?.TryGetValue(uri, out var ac) == true
                                 ? ac
                                 : attachmentIndex == null ? GetClassesAttachedToProperty(uri) : Array.Empty<string>();
            var attachedCompounds = compoundFieldIndex?.TryGetValue(uri, out var cc) == true
                                  ? cc
                                  : compoundFieldIndex == null ? GetCompoundsLinkingFieldProperty(uri) : Array.Empty<string>();
            // Class attachments come first, then compound attachments, with ordinal duplicates
            // removed and first occurrences kept.
            var attachesTo = attachedClasses.Concat(attachedCompounds).Distinct(StringComparer.Ordinal).ToList();

            // Single direct rdfs:range for deeper type introspection
            var rangeUri = (prop.Ranges.FirstOrDefault()?.Resource as IUriNode)?.Uri.ToString();

            var compoundRange = GetCompoundRange(uri);

            // Takes the first direct super property that is a URI node; blank-node super
            // properties are skipped, and null results when none remains.
            var superProperty = prop.DirectSuperProperties
                .Select(p => (p.Resource as IUriNode)?.Uri.ToString())
                .FirstOrDefault(u => !string.IsNullOrEmpty(u));

            // The range union becomes UnionMembers only when it is non-empty; an empty result is
            // stored as null.
            var rangeUris = GetPropertyRangeUnion(uri).ToList();

            var sourceLibrary = ResolveSourceLibrary(uri);

            // Only the first enumType value is kept when several are asserted.
            var enumTypeUris = ReadUriValues(_graph.CreateUriNode(new Uri(uri)), "urn:atlas:vocab:enumType");
            var enumTypeUri = enumTypeUris.FirstOrDefault();

            var configuration = BuildPropertyConfiguration(uri);

            return new PropertyDefinition(uri, label, comment, attachesTo, rangeUri, isObjectProperty, configuration, compoundRange, superProperty, UnionMembers: rangeUris.Count > 0 ? rangeUris : null, SourceLibrary: sourceLibrary, EnumType: enumTypeUri);
        }

        /// <summary>
        /// Each part is read independently from the graph; the parts that can be absent, such as
        /// output, implementation and anchor, arrive as null rather than failing the build.
        /// </summary>
        private FunctionDefinition BuildFunctionDefinition(string subjectUri)
        {
            var resource = _graph.CreateOntologyResource(new Uri(subjectUri));
            var label    = resource.Label.FirstOrDefault()?.Value;
            var comment  = resource.Comment.FirstOrDefault()?.Value;
            var domain   = GetUriValue(subjectUri, RdfsDomain);

            var parameters = BuildParameters(subjectUri);
            var output     = BuildOutput(subjectUri);
            var impl       = BuildImplementation(subjectUri);
            var anchor     = BuildAnchor(subjectUri);
            var sourceLib  = ResolveSourceLibrary(subjectUri);

            return new FunctionDefinition(subjectUri, label, comment, domain, parameters, output, impl, anchor, sourceLib);
        }

        /// <summary>
        /// Walks the RDF list under fn:expects, producing one parameter per item in list order, and
        /// returns an empty list when the function has no fn:expects.
        /// </summary>
        private IReadOnlyList<ParameterDefinition> BuildParameters(string subjectUri)
        {
            var expectsNode = GetObjectNode(subjectUri, "https://w3id.org/function/ontology#expects");
            if (expectsNode is null) return [];

            var result = new List<ParameterDefinition>();

            foreach (var itemUri in TraverseRdfList(expectsNode))
            {
                // When an item names no fn:predicate, the item URI itself serves as the predicate,
                // so labels are then read from the item node.
                var predicateUri = GetUriValue(itemUri, "https://w3id.org/function/ontology#predicate") ?? itemUri;
                var typeUri      = GetUriValue(itemUri, "https://w3id.org/function/ontology#type");
                var bindingName  = LocalName(itemUri);

                var requiredStr = GetLiteralValue(itemUri, "https://w3id.org/function/ontology#required");
                // Parameters default to required: a missing or unparseable literal gives true, and
                // only a literal that parses as false makes the parameter optional.
                var required    = !bool.TryParse(requiredStr, out var _r) || _r;

                // Prefer reading description from the standalone property node
                var propLabel   = GetLiteralValue(predicateUri, RdfsLabel);
                var propComment = GetLiteralValue(predicateUri, RdfsComment);

                result.Add(new ParameterDefinition(bindingName, typeUri, predicateUri, required, propLabel, propComment));
            }

            return result;
        }

        /// <summary>
        /// Only the first item of the fn:returns list is used; a missing predicate or an empty list
        /// yields null.
        /// </summary>
        private FunctionOutput? BuildOutput(string subjectUri)
        {
            var returnsNode = GetObjectNode(subjectUri, "https://w3id.org/function/ontology#returns");
            if (returnsNode is null) return null;

            var itemUri = TraverseRdfList(returnsNode).FirstOrDefault();
            if (itemUri is null) return null;

            var typeUri     = GetUriValue(itemUri, "https://w3id.org/function/ontology#type");
            var predicateUri = GetUriValue(itemUri, "https://w3id.org/function/ontology#predicate") ?? itemUri;

            // Prefer reading description from the standalone property node
            var bindingName = LocalName(itemUri);
            var propLabel   = GetLiteralValue(predicateUri, RdfsLabel);

            return new FunctionOutput(bindingName, typeUri, predicateUri, propLabel);
        }

        /// <summary>
        /// Returns null unless at least one anchor-contributing edge exists for this function and
        /// at least one of its edges matches a parameter.
        /// </summary>
        private FunctionAnchor? BuildAnchor(string subjectUri)
        {
            // Find output field links of this function that contribute to the normalization anchor
            var outputEdges = GetOutputFieldLinksToInputFieldEdges()
                .Where(e => e.FunctionUri == subjectUri && e.ContributesToNormalizationAnchor)
                .ToList();

            // BuildParameters re-reads the expects list here, independently of the call made by
            // BuildFunctionDefinition.
            if (outputEdges.Count == 0) return null;

            var parameters = BuildParameters(subjectUri);
            var anchorInputs = new List<AnchorInput>();

            // Match each parameter to the anchor edges that reference its predicate
            foreach (var param in parameters)
            {
                // An edge's ParameterName is compared ordinally with the parameter's predicate
                // URI, not with its binding name. A parameter matched by two edges adds two
                // inputs.
                foreach (var edge in outputEdges.Where(e => string.Equals(e.ParameterName, param.PredicateUri, StringComparison.Ordinal)))
                {
                    anchorInputs.Add(new AnchorInput(
                        param.Name,
                        edge.InputFieldPath));
                }
            }

            if (anchorInputs.Count == 0) return null;

            // The output path is taken from the first filtered edge, even when several edges carry
            // different output paths.
            return new FunctionAnchor(outputEdges[0].OutputFieldPath, anchorInputs);
        }

        /// <summary>
        /// Follows two hops from the function node; a missing link at either hop, or a body that is
        /// empty or only whitespace, gives null.
        /// </summary>
        private FunctionImplementation? BuildImplementation(string subjectUri)
        {
            // Find the implementations node whose fn:function points to this function
            var implNodeUri = GetSubjectByPredicateObject("https://w3id.org/function/ontology#function", subjectUri);
            if (implNodeUri is null) return null;

            // That node points to the actual implementation node via fn:implementation
            var implUri = GetUriValue(implNodeUri, "https://w3id.org/function/ontology#implementation");
            if (implUri is null) return null;

            // Read body literal from the implementation node
            var body = GetLiteralValue(implUri, "urn:atlas:vocab:body") ?? "";

            if (!string.IsNullOrWhiteSpace(body))
                return new FunctionImplementation(body);

            return null;
        }

        /// <summary>
        /// The root base defaults to ContainsBase and becomes RelationshipBase whenever
        /// RelationshipBase is asserted, whatever its position among the superclasses.
        /// </summary>
        private RelationshipDefinition BuildRelationshipDefinition(string subjectUri)
        {
            var resource = _graph.CreateOntologyClass(new Uri(subjectUri));
            var label = resource.Label.FirstOrDefault()?.Value;
            var comment = resource.Comment.FirstOrDefault()?.Value;

            // The first asserted superclass that is not a root base is taken as the
            // nearest super relationship; the root base defaults to ContainsBase.
            var superUris = resource.SuperClasses
                .Select(sc => (sc.Resource as IUriNode)?.Uri.ToString())
                .Where(u => u != null).Cast<string>().ToList();
            string? nearestRelSuper = null;
            string resolvedRootBase = "urn:atlas:vocab:ContainsBase";
            // For superclasses [ContainsBase, RelationshipBase, X, Y], the root resolves to
            // RelationshipBase and the nearest super relationship to X; Y plays no part in
            // inheritance.
            foreach (var su in superUris)
            {
                if (su == "urn:atlas:vocab:ContainsBase" || su == "urn:atlas:vocab:RelationshipBase")
                {
                    if (resolvedRootBase == "urn:atlas:vocab:ContainsBase")
                        resolvedRootBase = su;
                    continue;
                }
                if (nearestRelSuper == null)
                    nearestRelSuper = su;
            }

            var restrictions = ReadRestrictionTypes(subjectUri);
            var sourceTypes = restrictions.SourceTypes;
            var targetTypes = restrictions.TargetTypes;
            // Starts from the class's own required properties; inherited ones are added next, and
            // the set drops ordinal duplicates.
            var requiredProps = new HashSet<string>(restrictions.RequiredPropertyUris, StringComparer.Ordinal);

            // Fall back to inherited values from the nearest declared super relationship.
            if (nearestRelSuper != null)
            {
                // Own Source and Target restrictions win; inheritance is consulted only when the
                // class itself declares none.
                sourceTypes = sourceTypes ?? GetInheritedSource(nearestRelSuper);
                targetTypes = targetTypes ?? GetInheritedTarget(nearestRelSuper);

                // Inheritance runs only through the nearest super relationship, but collects
                // required properties from that relationship and every ancestor reachable from it.
                var inheritedProperties = GetInheritedProperties(nearestRelSuper);
                foreach (var p in inheritedProperties)
                    requiredProps.Add(p);
            }

            // The default root counts, so a relationship asserting neither root base is treated as
            // containment; so is one that reaches ContainsBase transitively.
            bool isContainment =
                resolvedRootBase == "urn:atlas:vocab:ContainsBase" ||
                IsSubClassOfTransitive(subjectUri, "urn:atlas:vocab:ContainsBase");

            var sourceLibrary = ResolveSourceLibrary(subjectUri);
            var inverseName = GetLiteralValue(subjectUri, "urn:atlas:vocab:inverseName");

            var isAbstractStr = GetLiteralValue(subjectUri, "urn:atlas:vocab:isAbstract");
            var isAbstract    = bool.TryParse(isAbstractStr, out var _ra) && _ra;

            // A single endpoint type fills the plain field, several types fill the filter list,
            // and none leaves both empty.
            var (source, sourceFilter) = SplitEndpointMembers(sourceTypes);
            var (target, targetFilter) = SplitEndpointMembers(targetTypes);

            var rel = new RelationshipDefinition(
                subjectUri,
                label,
                resolvedRootBase,
                nearestRelSuper,
                source,
                target,
                [.. requiredProps],
                sourceLibrary,
                comment,
                inverseName,
                sourceFilter,
                targetFilter,
                isAbstract,
                PropertyPins: ReadEffectivePinsRaw(subjectUri))
            {
                IsContainment = isContainment
            };

            return rel;
        }

        /// <summary>
        /// Breadth-first from the relationship itself, returning the first Source types found, so
        /// nearer ancestors win. The visited set stops cycles, and root bases are never entered.
        /// Returns null when no reachable class declares a Source.
        /// </summary>
        private IReadOnlyList<string>? GetInheritedSource(string relationshipUri)
        {
            var visited = new HashSet<string>(StringComparer.Ordinal) { relationshipUri };
            var queue = new Queue<string>();
            queue.Enqueue(relationshipUri);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                var restrictions = ReadRestrictionTypes(current);
                if (restrictions.SourceTypes != null)
                    return restrictions.SourceTypes;

                foreach (var superUri in GetDirectSuperClasses(current))
                {
                    if (superUri == "urn:atlas:vocab:ContainsBase" || superUri == "urn:atlas:vocab:RelationshipBase") continue;
                    if (visited.Add(superUri))
                        queue.Enqueue(superUri);
                }
            }
            return null;
        }

        /// <summary>
        /// Mirrors GetInheritedSource but for Target restrictions, with the same order, cycle guard
        /// and root-base exclusion.
        /// </summary>
        private IReadOnlyList<string>? GetInheritedTarget(string relationshipUri)
        {
            var visited = new HashSet<string>(StringComparer.Ordinal) { relationshipUri };
            var queue = new Queue<string>();
            queue.Enqueue(relationshipUri);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                var restrictions = ReadRestrictionTypes(current);
                if (restrictions.TargetTypes != null)
                    return restrictions.TargetTypes;

                foreach (var superUri in GetDirectSuperClasses(current))
                {
                    if (superUri == "urn:atlas:vocab:ContainsBase" || superUri == "urn:atlas:vocab:RelationshipBase") continue;
                    if (visited.Add(superUri))
                        queue.Enqueue(superUri);
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike the Source and Target searches, this never stops early: it unions required
        /// properties across every reachable non-root ancestor, including the starting
        /// relationship.
        /// </summary>
        private IEnumerable<string> GetInheritedProperties(string relationshipUri)
        {
            var visited = new HashSet<string>(StringComparer.Ordinal) { relationshipUri };
            var queue = new Queue<string>();
            queue.Enqueue(relationshipUri);
            var properties = new HashSet<string>(StringComparer.Ordinal);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                var restrictions = ReadRestrictionTypes(current);

                foreach (var p in restrictions.RequiredPropertyUris)
                    properties.Add(p);

                foreach (var superUri in GetDirectSuperClasses(current))
                {
                    if (superUri == "urn:atlas:vocab:ContainsBase" || superUri == "urn:atlas:vocab:RelationshipBase") continue;
                    if (visited.Add(superUri))
                        queue.Enqueue(superUri);
                }
            }

            return properties;
        }

        /// <summary>
        /// For example, null or [] gives (null, null), [A] gives (A, null), and [A, B] gives (null,
        /// [A, B]).
        /// </summary>
        private static (string? Single, IReadOnlyList<string>? Union) SplitEndpointMembers(IReadOnlyList<string>? members)
            => members switch
            {
                null or { Count: 0 } => (null, null),
                { Count: 1 } m => (m[0], null),
                var m => (null, m)
            };

        /// <summary>
        /// Reads only the first allValuesFrom object. A URI gives a one-item list, and a blank node
        /// gives the members of its owl:unionOf list. A blank node without owl:unionOf, an empty
        /// union or any other object type gives null.
        /// </summary>
        private IReadOnlyList<string>? ReadEndpointMembers(INode subject, INode predicate)
        {
            var o = _graph.GetTriplesWithSubjectPredicate(subject, predicate)
                .Select(t => t.Object).FirstOrDefault();
            if (o is IUriNode u) return [u.Uri.ToString()];
            if (o is IBlankNode bn)
            {
                var onUnion = _graph.CreateUriNode(new Uri(OwlUnionOf));
                var list = _graph.GetTriplesWithSubjectPredicate(bn, onUnion).Select(t => t.Object).FirstOrDefault();
                if (list == null) return null;  // no owl:unionOf
                var members = TraverseRdfList(list).ToList();
                return members.Count > 0 ? (IReadOnlyList<string>)members : null;
            }
            return null;
        }

        // The hasProp restrictions of a class and of its asserted ancestors, own first, each
        // property once.
        private IReadOnlyList<string> GetAllRestrictions(string classUri)
        {
            var properties = new List<string>();
            var seenProperties = new HashSet<string>(StringComparer.Ordinal);
            var seenClasses = new HashSet<string>(StringComparer.Ordinal) { classUri };
            var queue = new Queue<string>();
            queue.Enqueue(classUri);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                foreach (var propertyUri in ReadRestrictionTypes(current).RequiredPropertyUris)
                    if (seenProperties.Add(propertyUri)) properties.Add(propertyUri);
                // Unlike the relationship helpers, this walk follows every asserted superclass,
                // root bases included. For C extends B extends A, with both C and A restricting P,
                // P is listed once, at C's position.
                foreach (var superUri in GetAssertedSuperClassUris(current))
                    if (seenClasses.Add(superUri)) queue.Enqueue(superUri);
            }
            return properties;
        }

        /// <summary>
        /// Looks only at the class's own rdfs:subClassOf objects that are blank nodes typed
        /// owl:Restriction with a URI owl:onProperty; inherited restrictions are not included.
        /// Endpoint lists stay null when no matching restriction exists.
        /// </summary>
        private (IReadOnlyList<string>? SourceTypes, IReadOnlyList<string>? TargetTypes, IReadOnlyList<string> RequiredPropertyUris)
            ReadRestrictionTypes(string subjectUri)
        {
            var subject            = _graph.CreateUriNode(new Uri(subjectUri));
            var rdfsSubClassOfNode = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
            var rdfTypeNode        = _graph.CreateUriNode(new Uri(RdfType));
            var owlRestrictionNode = _graph.CreateUriNode(new Uri(OwlRestriction));
            var onPropertyNode     = _graph.CreateUriNode(new Uri(OwlOnProperty));
            var allValuesFromNode  = _graph.CreateUriNode(new Uri(OwlAllValuesFrom));
            var cardinalityNode    = _graph.CreateUriNode(new Uri(OwlCardinality));
            var sourceNode         = _graph.CreateUriNode(new Uri("urn:atlas:vocab:Source"));
            var targetNode         = _graph.CreateUriNode(new Uri("urn:atlas:vocab:Target"));

            IReadOnlyList<string>? sourceTypes = null;
            IReadOnlyList<string>? targetTypes = null;
            var requiredProps = new List<string>();

            foreach (var restriction in _graph.GetTriplesWithSubjectPredicate(subject, rdfsSubClassOfNode))
            {
                if (restriction.Object is not IBlankNode blank) continue;
                var isRestriction = _graph.GetTriplesWithSubjectPredicate(blank, rdfTypeNode)
                    .Any(t => t.Object.Equals(owlRestrictionNode));
                if (!isRestriction) continue;

                var onProp = _graph.GetTriplesWithSubjectPredicate(blank, onPropertyNode)
                    .Select(t => t.Object).OfType<IUriNode>().FirstOrDefault();
                if (onProp is null) continue;

                // When Source or Target is restricted more than once, the last restriction
                // enumerated overwrites the earlier ones.
                if (onProp.Equals(sourceNode))
                {
                    sourceTypes = ReadEndpointMembers(blank, allValuesFromNode);
                }
                else if (onProp.Equals(targetNode))
                {
                    targetTypes = ReadEndpointMembers(blank, allValuesFromNode);
                }
                else
                {
                    // A restriction counts as a required property only when it has no
                    // owl:cardinality triple and is not a pin restriction.
                    var hasCardinality = _graph.GetTriplesWithSubjectPredicate(blank, cardinalityNode).Any();
                    if (!hasCardinality && !IsPinRestriction(blank))   // skip pin restrictions
                        requiredProps.Add(onProp.Uri.ToString());
                }
            }

            return (sourceTypes, targetTypes, requiredProps);
        }

        /// <summary>
        /// Only URI subclasses are returned; blank-node subclasses are dropped.
        /// </summary>
        private IEnumerable<string> GetAllSubClassUris(string classUri)
            => _graph.CreateOntologyClass(new Uri(classUri)).SubClasses
                .Select(sc => sc.Resource).OfType<IUriNode>().Select(n => n.Uri.ToString());

        /// <summary>
        /// Matches by exact ordinal string comparison of the superclass URI; blank-node
        /// superclasses never match.
        /// </summary>
        private bool IsSubClassOf(string uri, string ancestorUri)
            => _graph.CreateOntologyClass(new Uri(uri))
           .SuperClasses.Any(sc => (sc.Resource as IUriNode)?.Uri.ToString() == ancestorUri);
    }
}
