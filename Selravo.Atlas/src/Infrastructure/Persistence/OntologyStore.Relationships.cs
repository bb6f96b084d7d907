using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using VDS.RDF;
using VDS.RDF.Ontology;

namespace Selravo.Atlas.Infrastructure.Persistence;

public partial class OntologyStore
{
    public bool UpdateProperty(string uri, UpdatePropertyRequest update)
    {
        var existing = GetProperty(uri);
        if (existing == null)
        {
            return false;
        }

        // If caller is updating one side of the defined range/typed-by exclusivity,
        // clear the other side (they're mutually exclusive by design).

        var compoundRange = update.CompoundRange ?? existing.CompoundRange;
        var rangeUnion = update.RangeUnion ?? existing.UnionMembers;
        var range = update.Range ?? existing.Range;

        // A new Range clears the compound range and the union unless the same request supplies
        // them again; for example, Range set with CompoundRange null gives compoundRange null, not
        // the existing one.
        if (update.Range != null)
        {
            compoundRange = update.CompoundRange;
            rangeUnion = update.RangeUnion;
        }
        // A new CompoundRange drops the existing union unless the request also supplies one; Range
        // is left as merged.
        if (update.CompoundRange != null)
        {
            rangeUnion = update.RangeUnion;
        }
        // A new union overrides both single and compound range with whatever the request carries,
        // usually null. This check runs last, so when Range and RangeUnion are both supplied the
        // union wins and range becomes update.Range.
        if (update.RangeUnion != null)
        {
            compoundRange = update.CompoundRange;
            range = update.Range;
        }

        // ClearDefaultConfig forces DefaultConfig to null regardless of what the
        // request carries. Distinguishes "explicitly remove the configuration" from
        // "leave it unchanged".
        var resolvedDefaultConfig = update.ClearDefaultConfig
            ? null
            : (update.DefaultConfig ?? existing.DefaultConfig);

        // SubPropertyOf:
        //   - body absent / null      → keep the existing value
        //   - body empty string       → drop the value
        //   - body non-empty string   → set the value
        var subPropertyOf = update.SubPropertyOf switch
        {
            null => existing.SubPropertyOf,
            "" => null,
            _ => update.SubPropertyOf
        };

        // Range and EnumType are mutually exclusive: an enum's "range" is the
        // EnumType vocabulary, not a literal XSD type. If the caller sets a new
        // Range without an explicit EnumType, drop any stale EnumType from the
        // existing definition rather than letting AddProperty silently ignore
        // the Range in favor of the old discriminator.
        var enumType = update.EnumType switch
        {
            null => update.Range == null ? existing.EnumType : null,
            "" => null,
            _ => update.EnumType
        };

        // The range union is carried in RangeUnion; UnionMembers is always written as null here.
        var updated = new PropertyDefinition(
            Uri: uri,
            Label: update.Label ?? existing.Label,
            Comment: update.Comment ?? existing.Comment,
            AttachedTypes: update.Domains ?? existing.AttachedTypes,
            Range: range,
            IsObjectProperty: update.IsObjectProperty ?? existing.IsObjectProperty,
            DefaultConfig: resolvedDefaultConfig,
            CompoundRange: compoundRange,
            SubPropertyOf: subPropertyOf,
            UnionMembers: null,
            RangeUnion: rangeUnion,
            EnumType: enumType);
        // AddProperty is used as an upsert; the update rewrites the property from the merged
        // definition.
        AddProperty(updated);
        return true;
    }

    public IEnumerable<RelationshipDefinition> GetRelationships()
    {
        // ContainsBase covers contains-* subclasses (includes contains-collection).
        // RelationshipBase is a separate archetype.
        var fromContains = GetAllSubClassUris("urn:atlas:vocab:ContainsBase");
        // A relationship is any subclass of either archetype; IsRelationshipArchetype uses the
        // same two roots.
        var fromRelationship = GetAllSubClassUris("urn:atlas:vocab:RelationshipBase");

        // De-dup: a class under both archetypes is listed once.
        foreach (var uri in fromContains.Concat(fromRelationship).Distinct())
        {
            yield return BuildRelationshipDefinition(uri);
        }
    }

    public RelationshipDefinition? GetRelationship(string uri)
    {
        // URIs outside both archetype hierarchies yield null, so RelationshipExists and
        // UpdateRelationship treat them as absent.
        if (!IsRelationshipArchetype(uri))
        {
            return null;
        }

        return BuildRelationshipDefinition(uri);
    }

    public bool IsRelationshipArchetype(string uri)
    {
        return IsSubClassOf(uri, "urn:atlas:vocab:ContainsBase") || IsSubClassOf(uri, "urn:atlas:vocab:RelationshipBase");
    }

    public bool RelationshipExists(string uri)
    {
        return GetRelationship(uri) != null;
    }

    public void AddRelationship(RelationshipDefinition relationship)
    {
        AddRelationshipCore(relationship, validatePins: true);
    }

    private void AddRelationshipCore(RelationshipDefinition relationship, bool validatePins)
    {
        // Only pins declared on this relationship, or with no declaring URI, are written here;
        // pins inherited from an ancestor are filtered out so they are not copied onto the child.
        var normalizedPins = NormalizePins(relationship.Uri,
            (relationship.PropertyPins ?? Array.Empty<PropertyPin>())
                .Where(p => string.IsNullOrEmpty(p.DeclaredOnUri)
                         || string.Equals(p.DeclaredOnUri, relationship.Uri, StringComparison.Ordinal))
                .ToList());

        // Validation runs before any retraction, so a pin that fails validation leaves the
        // existing graph content untouched when ValidatePinForWrite throws.
        if (validatePins)
        {
            foreach (var pin in normalizedPins)
            {
                ValidatePinForWrite(relationship.Uri, pin);
            }
        }

        // Retract any stale per-relationship surface before re-asserting. Otherwise
        // edits that drop a pin, retarget a property, or strip a label can leave
        // ghost restrictions / predicates / metadata in the graph.
        RetractRelationship(relationship.Uri);

        var relNode = _graph.CreateUriNode(new Uri(relationship.Uri));
        var typeNode = _graph.CreateUriNode(new Uri(RdfType));
        var subClassOfNode = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        var restrictionType = _graph.CreateUriNode(new Uri(OwlRestriction));
        var onProperty = _graph.CreateUriNode(new Uri(OwlOnProperty));
        var allValuesFrom = _graph.CreateUriNode(new Uri(OwlAllValuesFrom));

        // owl:Class triple
        _graph.Assert(new Triple(relNode, typeNode,
            _graph.CreateUriNode(new Uri(OwlClass))));

        // Archetype extension (one triple).
        _graph.Assert(new Triple(relNode, subClassOfNode,
            _graph.CreateUriNode(new Uri(relationship.BaseType))));

        // Hierarchical parent. Only emit when set and distinct from BaseType.
        if (!string.IsNullOrEmpty(relationship.Parent)
            && !string.Equals(relationship.Parent, relationship.BaseType, StringComparison.Ordinal))
        {
            _graph.Assert(new Triple(relNode, subClassOfNode,
                _graph.CreateUriNode(new Uri(relationship.Parent))));
        }

        // Label
        if (!string.IsNullOrEmpty(relationship.Label))
        {
            var resource = _graph.CreateOntologyResource(new Uri(relationship.Uri));
            resource.AddLabel(relationship.Label);
        }

        // Comment
        if (!string.IsNullOrEmpty(relationship.Comment))
        {
            var resource = _graph.CreateOntologyResource(new Uri(relationship.Uri));
            resource.AddComment(relationship.Comment);
        }

        // Inverse name (atlas:inverseName literal)
        if (!string.IsNullOrEmpty(relationship.InverseName))
        {
            _graph.Assert(new Triple(relNode,
                _graph.CreateUriNode(new Uri("urn:atlas:vocab:inverseName")),
                _graph.CreateLiteralNode(relationship.InverseName)));
        }

        // Abstract flag — emitted only when true.
        if (relationship.IsAbstract)
        {
            AssertBooleanTriple(relationship.Uri, "urn:atlas:vocab:isAbstract", true);
        }

        // Source restriction. NodeBase fallback applies only to the root
        // archetypes (BaseType == RelationshipBase/ContainsBase) with no
        // declared endpoint.
        bool isRootArchetype = relationship.BaseType == "urn:atlas:vocab:RelationshipBase"
                             || relationship.BaseType == "urn:atlas:vocab:ContainsBase";

        // Union members pass through DistinctUnionMembers, so duplicates collapse before the count
        // decides between a single type and a union.
        var sourceMembers = DistinctUnionMembers(relationship.SourceUnion);
        var targetMembers = DistinctUnionMembers(relationship.TargetUnion);

        // With one member the named type alone is a single-value restriction;
        // with several the allowed endpoint spans them all as an owl:Class union.
        // Union wins when both are supplied.
        IReadOnlyList<string>? sourceUnion = sourceMembers.Count >= 2 ? sourceMembers : null;
        IReadOnlyList<string>? targetUnion = targetMembers.Count >= 2 ? targetMembers : null;

        // Resolution order for each endpoint: union of two or more members, then a single union
        // member, then SourceNodeType, then NodeBase for root archetypes only, else no
        // restriction. A one-member union ["X"] becomes the single type X.
        var sourceType = sourceUnion != null ? null
            : sourceMembers.Count == 1 ? sourceMembers[0]
            : !string.IsNullOrEmpty(relationship.SourceNodeType) ? relationship.SourceNodeType
            : isRootArchetype ? "urn:atlas:vocab:NodeBase"
            : null;

        // Target restriction — same shape as the source.
        var targetType = targetUnion != null ? null
            : targetMembers.Count == 1 ? targetMembers[0]
            : !string.IsNullOrEmpty(relationship.TargetNodeType) ? relationship.TargetNodeType
            : isRootArchetype ? "urn:atlas:vocab:NodeBase"
            : null;

        // A non-root relationship with no declared source writes no source restriction and
        // inherits one through the parent chain below.
        if (sourceType != null || sourceUnion != null)
        {
            var sourceBlank = _graph.CreateBlankNode();
            _graph.Assert(new Triple(sourceBlank, typeNode, restrictionType));
            _graph.Assert(new Triple(sourceBlank, onProperty,
                _graph.CreateUriNode(new Uri("urn:atlas:vocab:Source"))));
            if (sourceUnion != null)
            {
                AssertUnionClassFiller(sourceBlank, allValuesFrom, sourceUnion);
            }
            else
            {
                _graph.Assert(new Triple(sourceBlank, allValuesFrom,
                    _graph.CreateUriNode(new Uri(sourceType!))));
            }

            // The restriction is linked as a subClassOf blank node; without this triple the
            // restriction would be an unreferenced blank node.
            _graph.Assert(new Triple(relNode, subClassOfNode, sourceBlank));
        }

        if (targetType != null || targetUnion != null)
        {
            var targetBlank = _graph.CreateBlankNode();
            _graph.Assert(new Triple(targetBlank, typeNode, restrictionType));
            _graph.Assert(new Triple(targetBlank, onProperty,
                _graph.CreateUriNode(new Uri("urn:atlas:vocab:Target"))));
            if (targetUnion != null)
            {
                AssertUnionClassFiller(targetBlank, allValuesFrom, targetUnion);
            }
            else
            {
                _graph.Assert(new Triple(targetBlank, allValuesFrom,
                    _graph.CreateUriNode(new Uri(targetType!))));
            }

            _graph.Assert(new Triple(relNode, subClassOfNode, targetBlank));
        }

        // Permitted-attachment restrictions: one per attached property,
        // skipping empty property URIs.
        foreach (var attachedUri in relationship.Properties)
        {
            if (string.IsNullOrEmpty(attachedUri)) continue;
            AssertAttachmentRestriction(relationship.Uri, attachedUri);
        }

        // Per-pin restrictions — one per normalised pin.
        foreach (var pin in normalizedPins)
        {
            AssertPinRestriction(relationship.Uri, pin);
        }

        // Endpoints of the traversal property come from this relationship's own
        // restrictions when present; otherwise they are inherited along the
        // parent chain.
        string? sourceEnd, targetEnd;
        IReadOnlyList<string>? sourceEndUnion, targetEndUnion;
        // Own endpoints take precedence over inherited ones, so each side resolves on its own; a
        // child can set the target and inherit the source.
        if (sourceType != null || sourceUnion != null)
        {
            sourceEnd = sourceType;
            sourceEndUnion = sourceUnion;
        }
        else
        {
            (sourceEnd, sourceEndUnion) = SplitEndpointMembers(GetInheritedSource(relationship.Uri));
        }

        if (targetType != null || targetUnion != null)
        {
            targetEnd = targetType;
            targetEndUnion = targetUnion;
        }
        else
        {
            (targetEnd, targetEndUnion) = SplitEndpointMembers(GetInheritedTarget(relationship.Uri));
        }

        // The traversal property is skipped when either end is still unresolved after inheritance.
        AssertTraversalProperty(
            relationship.Uri,
            sourceEnd,
            sourceEndUnion,
            targetEnd,
            targetEndUnion,
            relationship.Label);

        // Inverse-name declaration. Must come after the traversal-
        // property assertion so `GetTraversalProjection` finds the link side.
        AssertInverseProperty(
            relationship.Uri,
            relationship.InverseName,
            relationship.Label);

        // Every write path marks the store dirty after the graph changes.
        MarkDirty();
    }

    /// <summary>
    /// Emit one <c>owl:ObjectProperty</c> per relationship for graph traversal.
    /// The property carries <c>rdf:type owl:ObjectProperty</c>, an
    /// <c>rdfs:domain</c> and <c>rdfs:range</c> for the endpoints (an
    /// owl:Class union when there are several members), and an
    /// <c>rdfs:label</c> carrying the relationship's label. The
    /// relationship root gains <c>urn:atlas:vocab:traversalProperty</c>
    /// pointing at the traversal property.
    /// </summary>
    /// <remarks>
    /// Skipped silently when either endpoint is missing.
    /// </remarks>
    private void AssertTraversalProperty(
        string relationshipUri,
        string? sourceEnd,
        IReadOnlyList<string>? sourceUnion,
        string? targetEnd,
        IReadOnlyList<string>? targetUnion,
        string? label)
    {
        // Always retract the prior traversal property.
        RetractTraversalProperty(relationshipUri);

        // A union counts as an endpoint only with at least two members, matching how
        // AddRelationshipCore builds unions; a shorter list must arrive as the single value.
        bool hasSource = !string.IsNullOrEmpty(sourceEnd)
                         || (sourceUnion != null && sourceUnion.Count >= 2);
        bool hasTarget = !string.IsNullOrEmpty(targetEnd)
                         || (targetUnion != null && targetUnion.Count >= 2);
        if (!hasSource || !hasTarget)
        {
            return;
        }

        // The traversal URI is derived from the relationship URI, so retracting it needs no lookup
        // of the old value.
        var propUri = AtlasVocabulary.TraversalPropertyUri(relationshipUri);
        var propNode = _graph.CreateUriNode(new Uri(propUri));

        _graph.Assert(new Triple(propNode,
            _graph.CreateUriNode(new Uri(RdfType)),
            _graph.CreateUriNode(new Uri(OwlObjectProperty))));

        var domainNode = _graph.CreateUriNode(new Uri(RdfsDomain));
        if (sourceUnion != null && sourceUnion.Count >= 2)
        {
            AssertUnionClassFiller(propNode, domainNode, sourceUnion);
        }
        else
        {
            _graph.Assert(new Triple(propNode, domainNode,
                _graph.CreateUriNode(new Uri(sourceEnd!))));
        }

        var rangeNode = _graph.CreateUriNode(new Uri(RdfsRange));
        if (targetUnion != null && targetUnion.Count >= 2)
        {
            AssertUnionClassFiller(propNode, rangeNode, targetUnion);
        }
        else
        {
            _graph.Assert(new Triple(propNode, rangeNode,
                _graph.CreateUriNode(new Uri(targetEnd!))));
        }

        if (!string.IsNullOrEmpty(label))
        {
            var resource = _graph.CreateOntologyResource(new Uri(propUri));
            resource.AddLabel(label);
        }

        // This link triple is what GetTraversalProjection follows; without it the property exists
        // but is never projected.
        _graph.Assert(new Triple(
            _graph.CreateUriNode(new Uri(relationshipUri)),
            _graph.CreateUriNode(new Uri("urn:atlas:vocab:traversalProperty")),
            propNode));
    }

    /// <summary>
    /// Project the traversal property declared on a relationship. Returns
    /// <c>null</c> when the relationship was never projected (no
    /// <c>urn:atlas:vocab:traversalProperty</c> link). Endpoints are read
    /// from <c>rdfs:domain</c>/<c>rdfs:range</c>; a single member keeps the singular
    /// <see cref="TraversalProjection.Source"/>/<see cref="TraversalProjection.Target"/>
    /// shape, while multiple owl:unionOf members populate
    /// <see cref="TraversalProjection.SourceUnion"/>/<see cref="TraversalProjection.TargetUnion"/>.
    /// </summary>
    public TraversalProjection? GetTraversalProjection(string uri)
    {
        var relNode = _graph.GetUriNode(new Uri(uri));
        if (relNode == null)
        {
            return null;
        }

        var traversalPred = _graph.CreateUriNode(new Uri("urn:atlas:vocab:traversalProperty"));
        // Only the first URI-node object is used when several links exist.
        var propNode = _graph.GetTriplesWithSubjectPredicate(relNode, traversalPred)
            .Select(t => t.Object)
            .OfType<IUriNode>()
            .FirstOrDefault();
        if (propNode == null)
        {
            return null;
        }

        var propUri = propNode.Uri.ToString();
        var propertyIsObject = _graph.GetTriplesWithSubjectPredicate(propNode,
                _graph.CreateUriNode(new Uri(RdfType)))
            .Select(t => t.Object)
            .OfType<IUriNode>()
            .Any(n => string.Equals(n.Uri.ToString(), OwlObjectProperty, StringComparison.Ordinal));

        var domainMembers = ReadEndpointMembers(propNode,
            _graph.CreateUriNode(new Uri(RdfsDomain)));
        var rangeMembers = ReadEndpointMembers(propNode,
            _graph.CreateUriNode(new Uri(RdfsRange)));

        var (domain, domainUnion) = SplitEndpointMembers(domainMembers);
        var (range, rangeUnion) = SplitEndpointMembers(rangeMembers);

        return new TraversalProjection(
            PropertyUri: propUri,
            IsObjectProperty: propertyIsObject,
            Domain: domain,
            Range: range,
            DomainUnion: domainUnion,
            RangeUnion: rangeUnion);
    }

    /// <summary>
    /// Retract the traversal property, the blank nodes it points at, and
    /// the link triple on the relationship root. The relationship-level
    /// restrictions (one layer up) are unaffected.
    /// </summary>
    private void RetractTraversalProperty(string relationshipUri)
    {
        var propUri = AtlasVocabulary.TraversalPropertyUri(relationshipUri);
        var propNode = _graph.GetUriNode(new Uri(propUri));
        if (propNode != null)
        {
            // Clean up blank-node objects rather than leaving orphan bnodes
            // that confuse downstream readers.
            foreach (var t in _graph.GetTriplesWithSubject(propNode).ToList())
            {
                if (t.Object is IBlankNode blank)
                {
                    // Nested blank nodes, such as an owl:unionOf list under the domain or range,
                    // are removed before the triple that points at them.
                    RetractBlankNodeRecursive(blank);
                }
                _graph.Retract(t);
            }
        }

        // Remove the link triple on the relationship root, leaving the rest
        // of the per-relationship surface (label, subClassOf, source/target
        // restrictions) intact.
        var relNode = _graph.GetUriNode(new Uri(relationshipUri));
        if (relNode == null) return;
        var tPred = _graph.CreateUriNode(new Uri("urn:atlas:vocab:traversalProperty"));
        foreach (var t in _graph.GetTriplesWithSubjectPredicate(relNode, tPred).ToList())
        {
            _graph.Retract(t);
        }
    }

    /// <summary>
    /// Assert an <c>owl:inverseOf</c> declaration for a relationship's traversal
    /// property. Pre-flight retract happens unconditionally inside
    /// <see cref="RetractInverseProperty"/>; the inverse triples are written only
    /// when the relationship has a forward traversal projection (otherwise there's
    /// nothing to invert) and an inverse name is non-empty.
    /// </summary>
    private void AssertInverseProperty(string relationshipUri, string? inverseName, string? label)
    {
        // The inverse is retracted even when no inverse name is given, so clearing InverseName
        // removes a previously declared inverse.
        RetractInverseProperty(relationshipUri);

        if (string.IsNullOrEmpty(inverseName))
        {
            return;
        }

        var projection = GetTraversalProjection(relationshipUri);
        if (projection == null)
        {
            return;
        }

        // The inverse URI depends on the inverse name, so renaming the inverse gives a new node;
        // the retract above removes the old one through the stored link.
        var inverseUri = AtlasVocabulary.InversePropertyUri(relationshipUri, inverseName);

        // Idempotent assert: when the inverse property already has triples,
        // leave them in place.
        var existing = _graph.CreateUriNode(new Uri(inverseUri));
        // When triples remain on this URI after the retract, for example because another
        // relationship points at the same URI, nothing is added, and the link from this
        // relationship is not written either.
        if (_graph.GetTriplesWithSubject(existing).Any())
        {
            return;
        }

        _graph.Assert(new Triple(existing,
            _graph.CreateUriNode(new Uri(RdfType)),
            _graph.CreateUriNode(new Uri(OwlObjectProperty))));

        _graph.CreateOntologyResource(new Uri(inverseUri)).AddLabel(inverseName);

        _graph.Assert(new Triple(existing,
            _graph.CreateUriNode(new Uri(OwlInverseOf)),
            _graph.CreateUriNode(new Uri(projection.PropertyUri))));

        _graph.Assert(new Triple(
            _graph.CreateUriNode(new Uri(relationshipUri)),
            _graph.CreateUriNode(new Uri("urn:atlas:vocab:inverseProperty")),
            existing));
    }

    /// <summary>
    /// Project the inverse declaration on a relationship. Returns <c>null</c> when
    /// no <c>atlas:inverseProperty</c> link exists. The forward URI is recovered by
    /// reading the inverse node's <c>owl:inverseOf</c> target.
    /// </summary>
    public InverseProjection? GetInverseProjection(string uri)
    {
        var relNode = _graph.GetUriNode(new Uri(uri));
        if (relNode == null)
        {
            return null;
        }

        var inversePred = _graph.CreateUriNode(new Uri("urn:atlas:vocab:inverseProperty"));
        var inverseNode = _graph.GetTriplesWithSubjectPredicate(relNode, inversePred)
            .Select(t => t.Object)
            .OfType<IUriNode>()
            .FirstOrDefault();
        if (inverseNode == null)
        {
            return null;
        }

        var inverseUri = inverseNode.Uri.ToString();
        var isObject = _graph.GetTriplesWithSubjectPredicate(inverseNode,
                _graph.CreateUriNode(new Uri(RdfType)))
            .Select(t => t.Object)
            .OfType<IUriNode>()
            .Any(n => string.Equals(n.Uri.ToString(), OwlObjectProperty, StringComparison.Ordinal));

        // InverseOf is read back from owl:inverseOf, not recomputed, so it reflects what was
        // actually stored.
        var forward = GetUriValue(inverseUri, OwlInverseOf);
        return new InverseProjection(
            PropertyUri: inverseUri,
            IsObjectProperty: isObject,
            InverseOf: forward);
    }

    /// <summary>
    /// Strip the per-relationship inverse triples: the inverse property's type/inverseOf/label
    /// triples plus the link triple from the relationship root. The pre-flight retract path
    /// calls this unconditionally so writes of a relationship without an
    /// <c>inverseName</c> still clear any previously-declared inverse.
    /// </summary>
    private void RetractInverseProperty(string relationshipUri)
    {
        var relNode = _graph.GetUriNode(new Uri(relationshipUri));
        if (relNode == null)
        {
            return;
        }

        var inversePred = _graph.CreateUriNode(new Uri("urn:atlas:vocab:inverseProperty"));
        var existingInverse = _graph.GetTriplesWithSubjectPredicate(relNode, inversePred)
            .Select(t => t.Object)
            .OfType<IUriNode>()
            .FirstOrDefault();

        if (existingInverse != null)
        {
            // Only triples with the inverse node as subject are removed; a label added via
            // AddLabel is a triple with that subject, so it goes as well.
            foreach (var t in _graph.GetTriplesWithSubject(existingInverse).ToList())
            {
                _graph.Retract(t);
            }
        }

        foreach (var t in _graph.GetTriplesWithSubjectPredicate(relNode, inversePred).ToList())
        {
            _graph.Retract(t);
        }
    }

    public void RemoveRelationship(string uri)
    {
        RetractRelationship(uri);
        MarkDirty();
    }

    public bool UpdateRelationship(string uri, UpdateRelationshipRequest update)
    {
        var existing = GetRelationship(uri);
        if (existing == null)
        {
            return false;
        }

        // Endpoint merge: a freshly supplied union replaces the existing
        // definition (setting an empty list clears it — single restriction
        // or fallback applies); a freshly supplied single value clears any
        // stored union and becomes the definition; otherwise the existing
        // definition is preserved.
        var (mergedSource, mergedSourceUnion) = MergeEndpointWithUnion(
            update.SourceNodeType, update.SourceUnion,
            existing.SourceNodeType, existing.SourceUnion);

        var (mergedTarget, mergedTargetUnion) = MergeEndpointWithUnion(
            update.TargetNodeType, update.TargetUnion,
            existing.TargetNodeType, existing.TargetUnion);

        // Explicit pins replace the existing ones; otherwise the relationship's
        // own pins are kept while their property is still attached here or on
        // an ancestor.
        var mergedPins = update.PropertyPins ?? existing.PropertyPins?
            .Where(p => string.Equals(p.DeclaredOnUri, uri, StringComparison.Ordinal)
                     && (update.Properties == null
                         || update.Properties.Contains(p.PropertyUri, StringComparer.Ordinal)
                         || IsAttachedOnAncestor(uri, p.PropertyUri)))
            .ToList();

        var merged = new RelationshipDefinition(
            Uri: uri,
            Label: update.Label ?? existing.Label,
            BaseType: existing.BaseType,
            Parent: existing.Parent,
            SourceNodeType: mergedSource,
            TargetNodeType: mergedTarget,
            Properties: update.Properties ?? existing.Properties,
            SourceLibrary: existing.SourceLibrary,
            Comment: update.Comment ?? existing.Comment,
            InverseName: update.InverseName ?? existing.InverseName,
            SourceUnion: mergedSourceUnion,
            TargetUnion: mergedTargetUnion,
            IsAbstract: update.IsAbstract ?? existing.IsAbstract,
            PropertyPins: mergedPins);

        // Only an explicit pin set is validated; preserved pins are written as-is.
        AddRelationshipCore(merged, validatePins: update.PropertyPins != null);
        return true;
    }

    /// <summary>
    /// Resolves one endpoint of a relationship edit: the single-value
    /// definition and the union members to write. A supplied union wins
    /// (an empty list clears both); a supplied non-empty single value
    /// replaces the definition; a supplied empty string clears it; with no
    /// supplied value the existing definition is preserved.
    /// </summary>
    private static (string? Single, IReadOnlyList<string>? Union) MergeEndpointWithUnion(
        string? updatedSingle,
        IReadOnlyList<string>? updatedUnion,
        string? existingSingle,
        IReadOnlyList<string>? existingUnion)
    {
        if (updatedUnion != null)
        {
            // An empty union list clears both values, so it also discards any single value
            // supplied alongside it.
            return updatedUnion.Count > 0 ? (null, updatedUnion) : (null, null);
        }

        // A non-empty single value clears any stored union; an empty string clears both; null
        // keeps the existing pair unchanged.
        return updatedSingle switch
        {
            { Length: > 0 } value => (value, null),
            { Length: 0 } => (null, null),
            _ => (existingSingle, existingUnion)
        };
    }
}
