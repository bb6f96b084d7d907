/*
 * Runs the ontology-semantic validation phase over the composed ontology. It reads classes,
 * properties, relationships, compounds, enums and functions from the injected store, applies each
 * O-B check in a fixed order, and appends every finding to one list. Apply reports that list
 * through the validation context using the context's subclass test. Validate wraps the same list
 * in a result using the injected subclass walker, so the checks can run under either resolver.
 * Unresolved-URI findings get hints from the suggestion service, and each run rebuilds its lookup
 * sets from the store.
 */
#pragma warning disable CS1591 // Missing XML comments — internal phase rule
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// Cross-cutting semantic checks on the composed ontology (parsed TBOX +
/// embedded atlas-core + referenced libraries). Rules:
/// O-B1 unresolved cross-reference URIs, O-B2 rdfs:subClassOf cycles.
/// </summary>
public sealed class OntologySemanticRules : IValidationRule
{
    /// <summary>The rule identifiers this rule emits (<c>O-B*</c>).</summary>
    private static readonly IReadOnlyCollection<string> _ruleIds =
        ["O-B1", "O-B2", "O-B3", "O-B4", "O-B6", "O-B7", "O-B8", "O-B9", "O-B10", "O-B11", "O-B12",
            "O-B13", "O-B14", "O-B15", "O-B16", "O-B17", "O-B18", "O-B19", "O-B20", "O-B21", "O-B22",
            "O-B23", "O-B24"];

    // O-B22 — an entity node type is never a property's value.
    private static readonly IReadOnlyCollection<string> _fatalRuleIds = ["O-B22"];

    // Well-known atlas-core concept URIs that every TBOX may reference without
    // re-declaring. Including them here keeps O-B1 quiet for the canonical
    // library-side base classes and the core vocabulary terms.
    private static readonly HashSet<string> WellKnownVocabUris = new(StringComparer.Ordinal)
    {
        "urn:atlas:vocab:NodeBase", "urn:atlas:vocab:EdgeBase", "urn:atlas:vocab:RelationshipBase", "urn:atlas:vocab:ContainsBase",
        "urn:atlas:vocab:Source", "urn:atlas:vocab:Target",
        "urn:atlas:vocab:CompoundPropertyType", "urn:atlas:vocab:fieldSequence", "urn:atlas:vocab:timeAxisField",
        "urn:atlas:vocab:traversalProperty", "urn:atlas:vocab:isAbstract", "urn:atlas:vocab:OutputFieldLinksToInputField",
        // Enumerations (ADR 030). Every TBOX that declares an enum refs these, so
        // they must never dangle — and `EnumerationType` is the parent class an enum subclasses.
        "urn:atlas:vocab:EnumerationType", "urn:atlas:vocab:enumKeyType",
        "urn:atlas:vocab:enumMembers", "urn:atlas:vocab:enumKey", "urn:atlas:vocab:enumName", "urn:atlas:vocab:enumType",
    };

    // The primitive value types an enum's key type may be drawn from. O-B17 checks
    // an enum's declared key type against this set.
    private static readonly HashSet<string> SupportedEnumKeyTypes = new(StringComparer.Ordinal)
    {
        "http://www.w3.org/2001/XMLSchema#integer", "http://www.w3.org/2001/XMLSchema#long",
        "http://www.w3.org/2001/XMLSchema#float", "http://www.w3.org/2001/XMLSchema#double",
        "http://www.w3.org/2001/XMLSchema#boolean", "http://www.w3.org/2001/XMLSchema#string",
    };

    /// <summary>
    /// Source of every class, property, relationship, compound, enum, function and pin the checks
    /// read; each call to ProduceViolations queries it afresh.
    /// </summary>
    private readonly IOntologyStore _ontology;
    /// <summary>
    /// Produces the 'Did you mean' hint attached to unresolved-URI findings, given the bad URI, a
    /// candidate set and a suggestion kind.
    /// </summary>
    private readonly IUriSuggestionService _suggestion;
    /// <summary>
    /// Transitive subclass test used only by Validate; Apply takes its resolver from the validation
    /// context instead.
    /// </summary>
    private readonly ISubClassOfWalker _subClassOf;

    /// <summary>initializes a new instance of the <see cref="OntologySemanticRules"/> class.</summary>
    public OntologySemanticRules(IOntologyStore ontology, IUriSuggestionService suggestion, ISubClassOfWalker subClassOf)
    {
        // All three dependencies are required; a null one fails construction at once instead of
        // surfacing later as a null dereference inside a check.
        _ontology = ontology ?? throw new ArgumentNullException(nameof(ontology));
        _suggestion = suggestion ?? throw new ArgumentNullException(nameof(suggestion));
        _subClassOf = subClassOf ?? throw new ArgumentNullException(nameof(subClassOf));
    }

    /// <inheritdoc />
    public ValidationPhase Phase => ValidationPhase.OntologySemantic;

    /// <inheritdoc />
    public IReadOnlyCollection<string> RuleIds => _ruleIds;
    /// <inheritdoc />
    public IReadOnlyCollection<string> FatalRuleIds => _fatalRuleIds;

    /// <inheritdoc />
    public void Apply(ValidationContext context)
    {
        // Because the resolver comes from the context, O-B4, O-B10 and O-B22 answer subclass
        // questions through the pipeline's resolver rather than the injected walker; every
        // finding, warnings included, is reported under the pass scope.
        foreach (var violation in ProduceViolations(context.IsSubClassOf))
        {
            context.Report(Scope.Pass, violation);
        }
    }

    /// <summary>Single-pass fixed-point self-check. Runs the rule against this store's
    /// composed ontology with the ontology-only resolver.</summary>
    internal ValidationResult Validate()
        => new(ProduceViolations(_subClassOf.IsSubClassOf));

    /// <summary>
    /// Builds the complete finding list in one pass. The lookup sets below are taken once and
    /// shared by every check, so a URI missing from the store is judged the same way by all rules.
    /// The isSubClassOf delegate is the only input that differs between Apply and Validate. Checks
    /// run in rule order and never stop early, so one class can draw findings from several rules,
    /// and the list comes back in the order the findings were made.
    /// </summary>
    private List<ValidationViolation> ProduceViolations(Func<string, string, bool> isSubClassOf)
    {
        var violations = new List<ValidationViolation>();
        // Materialised once because it is walked by O-B1 and O-B6 to O-B9 and then handed to the
        // enum, default-config, entity-range, leaf and pin helpers.
        var properties = _ontology.GetProperties().ToList();
        // Ordinal sets make URI comparison case-sensitive, so 'urn:x:Foo' and 'urn:x:foo' are
        // distinct classes. The well-known atlas-core terms are not in this set; IsKnownClassUri
        // adds them.
        var knownClassUris = _ontology.GetAllClassUris().ToHashSet(StringComparer.Ordinal);
        // Declared property URIs, used for the edge-property, attachment and default-config
        // reference checks.
        var knownPropertyUris = properties.Select(p => p.Uri).ToHashSet(StringComparer.Ordinal);
        // Read once and reused by O-B1, O-B4, O-B10 to O-B14 and the leaf and pin helpers.
        var relationships = _ontology.GetRelationships().ToList();

        // O-B1: property ranges
        foreach (var prop in properties)
        {
            // A property with no declared range has nothing to resolve and is skipped by O-B1.
            if (string.IsNullOrEmpty(prop.Range))
            {
                continue;
            }

            var range = prop.Range;
            // A range passes if it is a declared class or a well-known vocabulary term, or if it
            // carries an XSD prefix; any other string is an unresolved reference.
            if (IsKnownClassUri(range, knownClassUris))
            {
                continue;
            }
            if (IsXsdType(range))
            {
                continue;
            }
            // Class suggestions are offered only for object properties. A datatype property with
            // an unknown range gets an empty candidate set, so the suggestion service has nothing
            // to propose.
            IEnumerable<string> candidates = prop.IsObjectProperty ? knownClassUris : Array.Empty<string>();
            violations.Add(UnresolvedCrossRef(prop.Uri, range, $"/{prop.Uri}/rdfs:range", candidates, "rdfs:range"));
        }

        // O-B1: rdfs:subClassOf on classes
        foreach (var classUri in knownClassUris)
        {
            // Every direct superclass must itself resolve; blank entries are ignored here, as on
            // every other O-B1 axis.
            foreach (var sup in _ontology.GetDirectSuperClasses(classUri))
            {
                if (string.IsNullOrEmpty(sup) || IsKnownClassUri(sup, knownClassUris))
                {
                    continue;
                }
                violations.Add(new(
                    "O-B1", ValidationSeverity.Error,
                    "ontology.jsonld", $"/{classUri}/rdfs:subClassOf",
                    Message: $"Class '{classUri}' references unresolved URI '{sup}' " +
                             "via rdfs:subClassOf — the URI is not declared as an owl:Class " +
                             "in this ontology, its libraries, or atlas-core.",
                    Suggestion: SuggestClass(sup, knownClassUris), InstanceId: null));
            }
        }

        // O-B1: relationship endpoints (Source/Target restriction filler URIs)
        foreach (var rel in relationships)
        {
            // Source and Target are checked separately so each finding's pointer names the
            // endpoint that holds the bad filler.
            AddUnresolvedEndpointViolations(rel, rel.SourceEndpointMembers, rel.SourceUnion, "atlas:Source", knownClassUris, violations);
            AddUnresolvedEndpointViolations(rel, rel.TargetEndpointMembers, rel.TargetUnion, "atlas:Target", knownClassUris, violations);
            // O-B1 (second axis): an edge-property restriction (owl:onProperty on the
            // relationship's own neighbourhood) must name a declared property too.
            foreach (var propertyUri in rel.Properties)
            {
                // Edge-property restrictions resolve against declared properties, not classes, and
                // their findings carry no suggestion.
                if (string.IsNullOrEmpty(propertyUri) || knownPropertyUris.Contains(propertyUri))
                {
                    continue;
                }
                violations.Add(new(
                    "O-B1", ValidationSeverity.Error,
                    "ontology.jsonld",
                    $"/{rel.Uri}/owl:Restriction[owl:onProperty]",
                    Message: $"Relationship '{rel.Uri}' edge-property restriction references " +
                             $"unresolved property URI '{propertyUri}' via owl:onProperty — " +
                             "the URI is not declared as a Property in this ontology, its " +
                             "libraries, or atlas-core.", InstanceId: null));
            }
        }

        // O-B1 (third axis): every entity class's attachment restrictions must name a declared
        // property; the relationship-endpoint terms are reserved (O-B3).
        foreach (var entityClass in _ontology.GetNodeTypes().Where(n => n.Kind == NodeKind.Entity))
        {
            var attachmentTargets = _ontology.GetDeclaredAttachmentTargets(entityClass.Uri);
            foreach (var attachmentUri in attachmentTargets)
            {
                if (string.IsNullOrEmpty(attachmentUri))
                {
                    continue;
                }
                // The reserved endpoint terms are tested before the property lookup. They are
                // reported as O-B3 and skipped, so the same URI never also produces an O-B1
                // finding.
                if (string.Equals(attachmentUri, "urn:atlas:vocab:Source", StringComparison.Ordinal)
                    || string.Equals(attachmentUri, "urn:atlas:vocab:Target", StringComparison.Ordinal))
                {
                    violations.Add(new(
                        "O-B3", ValidationSeverity.Error,
                        "ontology.jsonld",
                        $"/{entityClass.Uri}/rdfs:subClassOf/owl:Restriction[owl:onProperty]",
                        Message: $"Entity class '{entityClass.Uri}' has an attachment restriction whose " +
                                 $"owl:onProperty is the reserved relationship-endpoint term '{attachmentUri}'. " +
                                 "atlas:Source / atlas:Target declare relationship endpoints and are not valid attachment " +
                                 "targets on an entity class — attach a declared Property instead.", InstanceId: null));
                    continue;
                }
                if (knownPropertyUris.Contains(attachmentUri))
                {
                    continue;
                }
                violations.Add(new(
                        "O-B1", ValidationSeverity.Error,
                        "ontology.jsonld",
                        $"/{entityClass.Uri}/rdfs:subClassOf/owl:Restriction[owl:onProperty]",
                        Message: $"Entity class '{entityClass.Uri}' attachment restriction references " +
                                 $"unresolved property URI '{attachmentUri}' via owl:onProperty — the URI is " +
                                 "not declared as a Property in this ontology, its libraries, or atlas-core.",
                        Suggestion: SuggestProperty(attachmentUri, knownPropertyUris), InstanceId: null));
            }
        }

        // O-B2: rdfs:subClassOf cycle detection. Walks the graph from each
        // class, tracking the path; each distinct cycle is reported once.
        var reportedCycles = new HashSet<string>(StringComparer.Ordinal);
        // Each class starts its own walk, so a cycle reachable from several classes is found
        // several times; reportedCycles, shared across all starts, lets only the first report
        // through.
        foreach (var classUri in knownClassUris)
        {
            // Fresh per start; the recursion's finally blocks empty them again on the way back
            // out.
            var path = new List<string>();
            var pathSet = new HashSet<string>(StringComparer.Ordinal);
            DetectSubClassOfCycle(classUri, path, pathSet, reportedCycles, violations);
        }

        // O-B4: relationship endpoints must be node types, not arbitrary classes.
        foreach (var rel in relationships)
        {
            // Members that did not resolve are skipped inside the helper, so a filler already
            // reported by O-B1 is not reported again as a non-node type.
            AddNonNodeBaseEndpointViolations(rel, rel.SourceEndpointMembers, rel.SourceUnion, "atlas:Source", knownClassUris, isSubClassOf, violations);
            AddNonNodeBaseEndpointViolations(rel, rel.TargetEndpointMembers, rel.TargetUnion, "atlas:Target", knownClassUris, isSubClassOf, violations);
        }

        // O-B6, O-B7, O-B9: compound property specialization checks.
        foreach (var prop in properties)
        {
            // Null when the property's range is not a compound specialization the store could
            // build.
            var spec = _ontology.GetCompoundRange(prop.Uri);

            // O-B9: inline owl:intersectionOf present but produced no CompoundRangeSpec.
            // This happens when the intersection has zero or multiple compound members,
            // or when the member does not resolve to a known compound type.
            if (spec is null && _ontology.HasInlineIntersectionRange(prop.Uri))
            {
                violations.Add(new(
                    "O-B9", ValidationSeverity.Error,
                    "ontology.jsonld",
                    $"/{prop.Uri}/rdfs:range",
                    Message: $"Property '{prop.Uri}' has an inline owl:intersectionOf range whose base " +
                             "member does not resolve to a known compound type (atlas:CompoundPropertyType " +
                             "subclass). The intersection must list exactly one class URI that is a " +
                             "known compound type.", InstanceId: null));
                continue;
            }

            // Only specializations that narrow at least one field give O-B7 and O-B6 anything to
            // verify.
            if (spec is null || spec.FieldTypeOverrides.Count == 0)
            {
                continue;
            }

            foreach (var (fieldName, overrideTypeUri) in spec.FieldTypeOverrides)
            {
                // O-B7: owl:onProperty must reference a declared field of the base compound
                // (at any depth along a nested path).
                var resolved = ResolveFieldPath(spec.BaseCompoundUri, fieldName);
                // An override key that does not resolve is reported as O-B7 and skipped. O-B6
                // needs the defining compound and leaf name, so it cannot run without them.
                if (resolved is null)
                {
                    violations.Add(new(
                        "O-B7", ValidationSeverity.Error,
                        "ontology.jsonld",
                        $"/{prop.Uri}/rdfs:range/owl:Restriction[owl:onProperty]",
                        Message: $"Property '{prop.Uri}' specializes field '{fieldName}', which does " +
                                 $"not resolve to a field of base compound '{spec.BaseCompoundUri}'. Each " +
                                 "owl:onProperty must reference a declared field of the base (intermediate " +
                                 "segments of a nested path must be compound-typed fields).", InstanceId: null));
                    continue;
                }
                // For a nested key such as 'position.x' this is the compound that declares 'x',
                // not the base, so the range below is read from where the leaf is actually
                // declared.
                var (definingCompoundUri, leafFieldName) = resolved.Value;

                // O-B6: narrowed type must be a member of the field's declared range
                var declaredRangeTypes = _ontology.GetCompoundFieldRange(definingCompoundUri, leafFieldName).ToList();
                if (declaredRangeTypes.Count == 0)
                {
                    // Field has no range restriction — any override is fine
                    continue;
                }

                // The match is exact and case-sensitive against the field's declared range
                // members; a subtype of a member is not accepted. A field declared with range
                // xsd:double therefore rejects an override to xsd:float.
                if (!declaredRangeTypes.Contains(overrideTypeUri, StringComparer.Ordinal))
                {
                    violations.Add(new(
                        "O-B6", ValidationSeverity.Error,
                        "ontology.jsonld",
                        $"/{prop.Uri}/rdfs:range/owl:Restriction[{fieldName}]/owl:allValuesFrom",
                        Message: $"Property '{prop.Uri}' restricts field '{fieldName}' to " +
                                 $"'{overrideTypeUri}', which is not a member of the field's declared " +
                                 $"range '{string.Join(", ", declaredRangeTypes)}' on compound '{definingCompoundUri}'.", InstanceId: null));
                }
            }
        }

        // O-B8: a named compound specialization must have a single compound superclass.
        var compoundUris = _ontology.GetCompoundTypes().Select(c => c.Uri).ToHashSet(StringComparer.Ordinal);
        foreach (var compoundUri in compoundUris)
        {
            // Self-references are dropped and only supertypes that are themselves compounds are
            // counted. A compound under one compound plus a non-compound class passes, while one
            // under two compounds A and B counts 2 and is reported.
            var compoundSuperClasses = _ontology.GetDirectSuperClasses(compoundUri)
                .Where(superUri => !string.Equals(superUri, compoundUri, StringComparison.Ordinal)
                    && compoundUris.Contains(superUri))
                .ToList();
            if (compoundSuperClasses.Count <= 1)
            {
                continue;
            }

            violations.Add(new(
                "O-B8", ValidationSeverity.Error,
                "ontology.jsonld",
                $"/{compoundUri}/rdfs:subClassOf",
                Message: $"Compound specialization '{compoundUri}' has {compoundSuperClasses.Count} " +
                         $"compound superclasses ({string.Join(", ", compoundSuperClasses)}); a named " +
                         "compound specialization must have exactly one compound superclass.", InstanceId: null));
        }

        // O-B10: a child relationship type may only narrow Source/Target to subtypes of
        // the parent's declared Source/Target types. Broadening is flagged; narrowing is accepted.
        foreach (var rel in relationships)
        {
            if (string.IsNullOrEmpty(rel.Parent))
            {
                continue;
            }

            // The parent is looked up among the relationships the store returned. A parent URI
            // that names no relationship is skipped here, not reported.
            var parent = relationships.FirstOrDefault(
                r => string.Equals(r.Uri, rel.Parent, StringComparison.Ordinal));
            if (parent is null)
            {
                continue;
            }

            AddNarrowingViolations(rel, rel.SourceEndpointMembers, parent.SourceEndpointMembers, "Source", knownClassUris, isSubClassOf, violations);
            AddNarrowingViolations(rel, rel.TargetEndpointMembers, parent.TargetEndpointMembers, "Target", knownClassUris, isSubClassOf, violations);
        }

        // O-B11: every relationship type declares a traversal-property projection and its shape
        // matches the relationship's filler.
        foreach (var rel in relationships)
        {
            // Relationships that come from a library are not checked here.
            if (rel.SourceLibrary is not null)
            {
                continue;
            }

            var sourceMembers = rel.SourceEndpointMembers;
            var targetMembers = rel.TargetEndpointMembers;
            // A relationship missing either endpoint has nothing to project, so no traversal
            // property is demanded of it.
            if (sourceMembers.Count == 0 || targetMembers.Count == 0)
            {
                continue;
            }

            var projection = _ontology.GetTraversalProjection(rel.Uri);
            // Without a projection there is nothing to shape-check, so the endpoint comparisons
            // below are skipped for this relationship.
            if (projection is null)
            {
                violations.Add(new(
                    "O-B11", ValidationSeverity.Error,
                    "ontology.jsonld",
                    $"/{rel.Uri}/atlas:traversalProperty",
                    Message: $"Relationship '{rel.Uri}' declares no atlas:traversalProperty. A reified " +
                             "relationship class is not a binary relation, so nothing can traverse it; " +
                             "every relationship type must also expose a plain owl:ObjectProperty at '" +
                             $"{AtlasVocabulary.TraversalPropertyUri(rel.Uri)}' carrying its endpoints as " +
                             "rdfs:domain / rdfs:range, linked back by atlas:traversalProperty " +
                             "(ADR 028 decision 3). Re-save the relationship to emit it.", InstanceId: null));
                continue;
            }

            // A projection not typed as an object property is reported but still shape-checked, so
            // one relationship can draw several O-B11 findings.
            if (!projection.IsObjectProperty)
            {
                violations.Add(new(
                    "O-B11", ValidationSeverity.Error,
                    "ontology.jsonld",
                    $"/{projection.PropertyUri}/@type",
                    Message: $"Relationship '{rel.Uri}' links traversal property " +
                             $"'{projection.PropertyUri}', which is not declared an " +
                             "owl:ObjectProperty. The projection exists so a reasoner or plain SPARQL " +
                             "query can walk the edge — an undeclared term is not a property at all and " +
                             "is untraversable (ADR 028 decision 3).", InstanceId: null));
            }

            // Multi-member endpoints use a union.
            CheckTraversalEndpoint(
                rel, projection, sourceMembers, projection.Domain, projection.DomainUnion,
                "atlas:Source", "rdfs:domain", violations);
            CheckTraversalEndpoint(
                rel, projection, targetMembers, projection.Range, projection.RangeUnion,
                "atlas:Target", "rdfs:range", violations);
        }

        // O-B12: two relationships may not name the same inverse direction within one namespace
        // (atlas:inverseName is copied verbatim into the emitted property IRI).
        var relsWithInverseName = relationships
            .Where(r => !string.IsNullOrEmpty(r.InverseName))
            .ToList();
        // Maps each inverse property URI already in the store to the relationship that carries it,
        // so a new inverseName can be compared with every other relationship's emitted inverse. If
        // two relationships point at the same inverse URI, the later one in enumeration order
        // holds the entry.
        var inverseProjectionOwner = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var rel in relationships)
        {
            var existingInverse = _ontology.GetInverseProjection(rel.Uri);
            if (existingInverse is not null)
            {
                inverseProjectionOwner[existingInverse.PropertyUri] = rel.Uri;
            }
        }

        foreach (var rel in relsWithInverseName)
        {
            // The derived IRI is built from the relationship URI and its inverseName, so it lives
            // in the relationship's namespace. Two relationships can only collide when they share
            // both namespace and name.
            var derivedIri = AtlasVocabulary.InversePropertyUri(rel.Uri, rel.InverseName!);
            // The self-collision test comes first, and its continue keeps the same name from also
            // being reported by the owner and occupant checks below.
            if (string.Equals(derivedIri, rel.Uri, StringComparison.Ordinal))
            {
                violations.Add(new(
                    "O-B12", ValidationSeverity.Error,
                    "ontology.jsonld",
                    $"/{rel.Uri}/atlas:inverseName",
                    Message: $"Relationship '{rel.Uri}' declares atlas:inverseName " +
                             $"'{rel.InverseName}', which equals its own local name — the " +
                             $"derived inverse IRI '{derivedIri}' collides with the " +
                             "relationship class itself. Choose an inverseName different from the relationship's own name.", InstanceId: null));
                continue;
            }

            // Re-saving an unchanged relationship must not self-collide: the same
            // relationship's own prior projection is not a violation.
            var currentInverse = _ontology.GetInverseProjection(rel.Uri);
            // A relationship whose stored inverse already sits at the derived IRI legitimately
            // owns that IRI. It is skipped before the ownership map or DescribeSubjectKind could
            // mistake its own projection for a collision.
            if (currentInverse is not null &&
                string.Equals(currentInverse.PropertyUri, derivedIri, StringComparison.Ordinal))
            {
                continue;
            }

            if (inverseProjectionOwner.TryGetValue(derivedIri, out var owner) &&
                !string.Equals(owner, rel.Uri, StringComparison.Ordinal))
            {
                violations.Add(new(
                    "O-B12", ValidationSeverity.Error,
                    "ontology.jsonld",
                    $"/{rel.Uri}/atlas:inverseName",
                    Message: $"Relationship '{rel.Uri}' declares atlas:inverseName " +
                             $"'{rel.InverseName}', whose derived inverse IRI '{derivedIri}' " +
                             $"collides with the inverse projection already emitted for " +
                             $"relationship '{owner}' (same inverseName, same namespace). Two " +
                             "relationships in one namespace cannot both name the same " +
                             "inverse direction; choose a different inverseName for one of them.", InstanceId: null));
                continue;
            }

            // Any other element already occupying the derived IRI (a relationship class,
            // a node type, a property) collides just as fatally — atlas:inverseName is used
            // verbatim as the IRI's local name, so the two would be the same URI.
            var occupant = _ontology.DescribeSubjectKind(derivedIri);
            // Any non-null description means something already occupies the derived IRI; the
            // description is spliced into the message as the occupant's kind.
            if (occupant is not null)
            {
                violations.Add(new(
                    "O-B12", ValidationSeverity.Error,
                    "ontology.jsonld",
                    $"/{rel.Uri}/atlas:inverseName",
                    Message: $"Relationship '{rel.Uri}' declares atlas:inverseName " +
                             $"'{rel.InverseName}', whose derived inverse IRI '{derivedIri}' " +
                             $"collides with an existing {occupant} '{derivedIri}'. " +
                             "atlas:inverseName is used verbatim as this IRI's local name " +
                             "(AtlasVocabulary.InversePropertyUri) — the store defends against " +
                             "this by skipping emission rather than corrupting the colliding element; " +
                             "choose a different inverseName or rename the colliding element.", InstanceId: null));
            }
        }

        // O-B13: warn (not error) when a relationship reuses the SAME inverseName as an
        // ancestor. Inverse names are local, not inherited, so this is not a semantic mistake
        // by itself; it is a linter nudge against duplicating an ancestor's inverse name.
        var relByUri = new Dictionary<string, RelationshipDefinition>(StringComparer.Ordinal);
        // Index of all relationships by URI for walking parent chains; a duplicate URI keeps the
        // last definition.
        foreach (var rel in relationships)
        {
            relByUri[rel.Uri] = rel;
        }
        foreach (var rel in relsWithInverseName)
        {
            var ancestorUri = rel.Parent;
            // The guard limits the walk to as many steps as there are relationships, so a parent
            // cycle such as A → B → A ends instead of looping forever.
            var guard = 0;
            while (!string.IsNullOrEmpty(ancestorUri) && guard++ < relationships.Count)
            {
                if (!relByUri.TryGetValue(ancestorUri, out var ancestor))
                {
                    // An ancestor URI not found among the store's relationships ends the walk.
                    break;
                }
                // The next ancestor is read before the name comparison. Otherwise the continue
                // below would skip the advance and revisit the same ancestor until the guard ran
                // out.
                ancestorUri = ancestor.Parent;

                // The walk goes on past ancestors with a different or absent name, so every
                // matching ancestor in the chain, not just the nearest, can produce its own
                // warning.
                if (string.IsNullOrEmpty(ancestor.InverseName) ||
                    !string.Equals(ancestor.InverseName, rel.InverseName, StringComparison.Ordinal))
                {
                    continue;
                }

                var derivedIri = AtlasVocabulary.InversePropertyUri(rel.Uri, rel.InverseName!);
                var ancestorIri = AtlasVocabulary.InversePropertyUri(ancestor.Uri, ancestor.InverseName!);
                // Equal derived IRIs are left to the O-B12 collision checks; this warning covers
                // only the same name landing at different IRIs.
                if (string.Equals(derivedIri, ancestorIri, StringComparison.Ordinal))
                {
                    continue;
                }

                violations.Add(new(
                    "O-B13", ValidationSeverity.Warning,
                    "ontology.jsonld",
                    $"/{rel.Uri}/atlas:inverseName",
                    Message: $"Relationship '{rel.Uri}' declares atlas:inverseName " +
                             $"'{rel.InverseName}', the same name its ancestor " +
                             $"'{ancestor.Uri}' already declares. Inverse names are not " +
                             "inherited, so this is not an error — the two projections land at " +
                             "different IRIs in different namespaces — but the same inverse " +
                             "name meaning two different things within one relationship hierarchy is confusing in the catalog. " +
                             "Consider a distinct inverseName.", InstanceId: null));
            }
        }

        // O-B14: every concrete relationship that declares an atlas:inverseName must have a
        // materialized inverse owl:ObjectProperty at the derived IRI, linked via
        // atlas:inverseProperty. A relationship with no atlas:inverseName must have none.
        foreach (var rel in relationships)
        {
            // Library relationships are exempt from O-B14, and so are relationships missing a
            // source or target node type.
            if (rel.SourceLibrary is not null)
            {
                continue;
            }
            if (string.IsNullOrEmpty(rel.SourceNodeType) || string.IsNullOrEmpty(rel.TargetNodeType))
            {
                continue;
            }

            var existingInverse = _ontology.GetInverseProjection(rel.Uri);

            // With no inverseName, any stored inverse back-pointer is the finding; if there is
            // none, the relationship is consistent and nothing more is checked.
            if (string.IsNullOrEmpty(rel.InverseName))
            {
                if (existingInverse is not null)
                {
                    violations.Add(new(
                        "O-B14", ValidationSeverity.Error,
                        "ontology.jsonld",
                        $"/{rel.Uri}/atlas:inverseProperty",
                        Message: $"Relationship '{rel.Uri}' declares no atlas:inverseName but still " +
                                 $"carries an atlas:inverseProperty back-pointer to '{existingInverse.PropertyUri}'. " +
                                 "Absence of atlas:inverseName means symmetric or directionless — no inverse " +
                                 "projection should exist; this back-pointer is a stale projection left behind by a " +
                                 "cleared or never-completed inverseName. Re-save the relationship to retract it.", InstanceId: null));
                }
                continue;
            }

            var derivedInverseIri = AtlasVocabulary.InversePropertyUri(rel.Uri, rel.InverseName!);

            if (existingInverse is null ||
                !string.Equals(existingInverse.PropertyUri, derivedInverseIri, StringComparison.Ordinal))
            {
                // Already reported collision for this name; don't also demand a materialized
                // projection that cannot exist (would double-report one finding).
                var isCollision = string.Equals(derivedInverseIri, rel.Uri, StringComparison.Ordinal) ||
                                  _ontology.DescribeSubjectKind(derivedInverseIri) is not null;
                // isCollision repeats the O-B12 self-collision and occupant tests. When either
                // holds, the name's problem is an O-B12 finding, so no O-B14 is added for the
                // missing projection.
                if (!isCollision)
                {
                    violations.Add(new(
                        "O-B14", ValidationSeverity.Error,
                        "ontology.jsonld",
                        $"/{rel.Uri}/atlas:inverseProperty",
                        Message: $"Relationship '{rel.Uri}' declares atlas:inverseName " +
                                 $"'{rel.InverseName}' but carries no atlas:inverseProperty " +
                                 "back-pointer. Every relationship naming an inverse direction must " +
                                 $"also expose the inverse owl:ObjectProperty at '{derivedInverseIri}', " +
                                 "linked back by atlas:inverseProperty (issue #812 phase 1). " +
                                 "Re-save the relationship to emit it.", InstanceId: null));
                }
                continue;
            }

            // The type and the owl:inverseOf target are checked independently, so one projection
            // can draw two O-B14 findings.
            if (!existingInverse.IsObjectProperty)
            {
                violations.Add(new(
                    "O-B14", ValidationSeverity.Error,
                    "ontology.jsonld",
                    $"/{existingInverse.PropertyUri}/@type",
                    Message: $"Relationship '{rel.Uri}' inverse projection " +
                             $"'{existingInverse.PropertyUri}' is not declared an " +
                             "owl:ObjectProperty. The projection exists so a reasoner or plain SPARQL " +
                             "query can walk the inverse direction — an undeclared term is not a " +
                             "property at all (the same principle ADR 028 applies to the traversal " +
                             "projection in O-B11).", InstanceId: null));
            }

            // The expected owl:inverseOf target is the stored traversal projection's URI. When the
            // relationship has none, it falls back to the derived traversal IRI, so the message
            // still names a concrete expected value.
            var ownTraversalIri = _ontology.GetTraversalProjection(rel.Uri)?.PropertyUri
                ?? AtlasVocabulary.TraversalPropertyUri(rel.Uri);
            if (!string.Equals(existingInverse.InverseOf, ownTraversalIri, StringComparison.Ordinal))
            {
                violations.Add(new(
                    "O-B14", ValidationSeverity.Error,
                    "ontology.jsonld",
                    $"/{existingInverse.PropertyUri}/owl:inverseOf",
                    Message: $"Relationship '{rel.Uri}' inverse projection " +
                             $"'{existingInverse.PropertyUri}' declares owl:inverseOf " +
                             $"'{existingInverse.InverseOf ?? "(absent)"}', but the class's own " +
                             $"traversal property is '{ownTraversalIri}'. The inverse " +
                             "projection's owl:inverseOf does not point at the class's traversal property — re-save " +
                             "the relationship to re-derive it.", InstanceId: null));
            }
        }

        // The remaining rules live in helpers that append to the same list, in this order, after
        // all inline checks.
        AddEnumTypeViolations(properties, knownClassUris, violations);

        AddDefaultConfigViolations(properties, knownPropertyUris, violations);
        AddEntityRangedPropertyViolations(properties, isSubClassOf, violations);
        AddUnresolvedLeafViolations(properties, relationships, violations);
        AddPinViolations(properties, relationships, knownClassUris, violations);

        return violations;
    }

    // Joins union members for human-readable violation messages (not an XML/URI string-build path).
    private static string DescribeEndpointMembers(IReadOnlyList<string> members)
    {
        // Zero members render as '(none)' and one as the bare URI; several render as a union, so
        // [A, B] gives 'unionOf(A, B)'.
        return members.Count <= 1
            ? members.Count == 0 ? "(none)" : members[0]
            : "unionOf(" + string.Join(", ", members) + ")";
    }

    /// <summary>
    /// Applies O-B1 to one endpoint. Each non-blank member that is neither a declared class nor a
    /// well-known term yields one finding with a class suggestion. The union flag only picks the
    /// wording, while the members list drives the loop, so a two-member union with one bad member
    /// yields one finding that names the whole union.
    /// </summary>
    private void AddUnresolvedEndpointViolations(
        RelationshipDefinition rel,
        IReadOnlyList<string> members,
        IReadOnlyList<string>? union,
        string endpointVocabTerm,
        HashSet<string> knownClassUris,
        List<ValidationViolation> violations)
    {
        var unionRestriction = union is { Count: > 0 };
        foreach (var member in members)
        {
            if (string.IsNullOrEmpty(member) || IsKnownClassUri(member, knownClassUris))
            {
                continue;
            }
            violations.Add(new(
                "O-B1", ValidationSeverity.Error,
                "ontology.jsonld",
                $"/{rel.Uri}/owl:Restriction[{endpointVocabTerm}]/owl:allValuesFrom",
                Message: unionRestriction
                    ? $"Relationship '{rel.Uri}' {endpointVocabTerm} restriction references unresolved " +
                      $"union member '{member}' via owl:allValuesFrom — the endpoint is " +
                      $"{DescribeEndpointMembers(members)}."
                    : $"Relationship '{rel.Uri}' {endpointVocabTerm} restriction references " +
                      $"unresolved URI '{member}' via owl:allValuesFrom.",
                Suggestion: SuggestClass(member, knownClassUris), InstanceId: null));
        }
    }

    /// <summary>
    /// Applies O-B4 to one endpoint, testing only members that resolve, so a member already flagged
    /// by O-B1 is not reported twice. Each resolved member must reach atlas:NodeBase through the
    /// supplied subclass test. A well-known vocabulary term counts as resolved and is tested like
    /// any other class.
    /// </summary>
    private void AddNonNodeBaseEndpointViolations(
        RelationshipDefinition rel,
        IReadOnlyList<string> members,
        IReadOnlyList<string>? union,
        string endpointVocabTerm,
        HashSet<string> knownClassUris,
        Func<string, string, bool> isSubClassOf,
        List<ValidationViolation> violations)
    {
        var unionRestriction = union is { Count: > 0 };
        foreach (var member in members)
        {
            if (string.IsNullOrEmpty(member))
            {
                continue;
            }
            if (!IsKnownClassUri(member, knownClassUris))
            {
                continue;
            }
            if (isSubClassOf(member, "urn:atlas:vocab:NodeBase"))
            {
                continue;
            }
            violations.Add(new(
                "O-B4", ValidationSeverity.Error,
                "ontology.jsonld",
                $"/{rel.Uri}/owl:Restriction[{endpointVocabTerm}]/owl:allValuesFrom",
                Message: unionRestriction
                    ? $"Relationship '{rel.Uri}' {endpointVocabTerm} restriction targets union member " +
                      $"'{member}' (of {DescribeEndpointMembers(members)}), which is not (transitively) " +
                      $"a subclass of atlas:NodeBase. Source/Target restriction targets must be node types."
                    : $"Relationship '{rel.Uri}' {endpointVocabTerm} restriction targets " +
                      $"'{member}', which is not (transitively) a subclass " +
                      $"of atlas:NodeBase. Source/Target restriction targets must be node types.", InstanceId: null));
        }
    }

    // O-B10 — a child relationship type may only narrow Source/Target to subtypes of the
    // parent's declared endpoint types: every member of the child's endpoint set must be a (transitive)
    // subclass of at least one member of the parent's corresponding set. An empty set on either side
    // emits no violations; each endpoint is checked independently.
    private void AddNarrowingViolations(
        RelationshipDefinition rel,
        IReadOnlyList<string> childMembers,
        IReadOnlyList<string> parentMembers,
        string endpointLabel,
        HashSet<string> knownClassUris,
        Func<string, string, bool> isSubClassOf,
        List<ValidationViolation> violations)
    {
        // With either side empty there is nothing to narrow from or to, so no findings are
        // produced.
        if (parentMembers.Count == 0 || childMembers.Count == 0)
        {
            return;
        }

        foreach (var childMember in childMembers)
        {
            // Unresolved child members are left to O-B1.
            if (!IsKnownClassUri(childMember, knownClassUris))
            {
                continue;
            }

            // A member passes if it is a subclass of any parent member. With parent Target
            // unionOf(Person, Team), a child Target of Employee passes when Employee is a subclass
            // of Person, while Document fails. Whether a class counts as its own subclass is up to
            // the supplied delegate.
            var narrowsSomeParentMember = parentMembers.Any(parentMember => isSubClassOf(childMember, parentMember));
            if (narrowsSomeParentMember)
            {
                continue;
            }

            violations.Add(new(
                "O-B10", ValidationSeverity.Error,
                "ontology.jsonld",
                $"/{rel.Uri}/owl:Restriction[atlas:{endpointLabel}]/owl:allValuesFrom",
                Message: $"Relationship '{rel.Uri}' narrows its {endpointLabel} from " +
                         $"'{DescribeEndpointMembers(parentMembers)}' to '{childMember}', which is not " +
                         $"a subtype of any member of the parent's {endpointLabel}. A child relationship " +
                         $"type may only narrow Source/Target to subtypes of the parent's declared types (ADR 018).", InstanceId: null));
        }
    }

    // O-B11 — shape checks of one traversal-projection endpoint against the relationship's filler.
    private void CheckTraversalEndpoint(
        RelationshipDefinition rel,
        TraversalProjection projection,
        IReadOnlyList<string> relMembers,
        string projSingle,
        IReadOnlyList<string>? projUnion,
        string endpointVocabTerm,
        string rdfsTerm,
        List<ValidationViolation> violations)
    {
        // Compares one projection endpoint with the relationship's filler, by shape first and then
        // by content. Zero or one member is the single case, and more than one is the union case.
        // Each branch reports at most one finding for this endpoint and returns, so a shape
        // mismatch never also reports a content mismatch.
        var pointer = $"/{projection.PropertyUri}/{rdfsTerm}";
        var relUnion = relMembers.Count > 1;
        if (!relUnion)
        {
            // The only caller skips relationships with an empty endpoint, so single is the one
            // member; the null branch only shapes the message.
            var single = relMembers.Count == 1 ? relMembers[0] : (string?)null;
            if (projUnion is { Count: > 0 })
            {
                violations.Add(new(
                    "O-B11", ValidationSeverity.Error,
                    "ontology.jsonld",
                    pointer,
                    Message: $"Relationship '{rel.Uri}' traversal property '{projection.PropertyUri}' " +
                             $"declares {rdfsTerm} {DescribeEndpointMembers(projUnion)}, but the " +
                             $"relationship's {endpointVocabTerm} filler resolves to the single class " +
                             $"'{single ?? "(absent)"}'. The projection's shape does not match the " +
                             "class it projects (ADR 028 decision 3); re-save the relationship to re-derive it.", InstanceId: null));
                return;
            }
            // Comparison is ordinal, so a domain written in a different form from the filler, such
            // as a CURIE against a full URI, is reported as drift.
            if (!string.Equals(projSingle, single, StringComparison.Ordinal))
            {
                violations.Add(new(
                    "O-B11", ValidationSeverity.Error,
                    "ontology.jsonld",
                    pointer,
                    Message: $"Relationship '{rel.Uri}' traversal property '{projection.PropertyUri}' " +
                             $"declares {rdfsTerm} '{projSingle ?? "(absent)"}' but the relationship's {endpointVocabTerm} " +
                             $"filler resolves to '{single}'. The projection has drifted " +
                             "from the class it projects (ADR 028 decision 3); re-save the relationship to re-derive it.", InstanceId: null));
            }
            return;
        }
        if (projUnion is null || projUnion.Count == 0)
        {
            violations.Add(new(
                "O-B11", ValidationSeverity.Error,
                "ontology.jsonld",
                pointer,
                Message: $"Relationship '{rel.Uri}' traversal property '{projection.PropertyUri}' " +
                         $"declares {rdfsTerm} '{projSingle ?? "(absent)"}', but the relationship's {endpointVocabTerm} " +
                         $"filler is a union {DescribeEndpointMembers(relMembers)}. " +
                         "The projection's shape does not match the class it projects (ADR 028 decision 3); " +
                         "re-save the relationship to re-derive it.", InstanceId: null));
            return;
        }
        // SequenceEqual is order-sensitive: a projection union [B, A] against filler members [A,
        // B] is reported even though the two sets hold the same classes.
        if (!projUnion.SequenceEqual(relMembers, StringComparer.Ordinal))
        {
            violations.Add(new(
                "O-B11", ValidationSeverity.Error,
                "ontology.jsonld",
                pointer,
                Message: $"Relationship '{rel.Uri}' traversal property '{projection.PropertyUri}' " +
                         $"declares {rdfsTerm} {DescribeEndpointMembers(projUnion)} but the " +
                         $"relationship's {endpointVocabTerm} filler resolves to {DescribeEndpointMembers(relMembers)}. " +
                         "The projection has drifted from the class it projects (ADR 028 decision 3); " +
                         "re-save the relationship to re-derive it.", InstanceId: null));
        }
    }

    /// <summary>
    /// Runs O-B15 and O-B16 over every enum binding, first on properties and then on their
    /// per-field overrides. It then runs O-B17 over every enum definition, whether or not anything
    /// binds it. A binding is valid only if the store lists its URI as an enum type, not merely as
    /// a class.
    /// </summary>
    private void AddEnumTypeViolations(List<PropertyDefinition> properties, HashSet<string> knownClassUris, List<ValidationViolation> violations)
    {
        // The enums this store governs, by URI.
        var enums = _ontology.GetEnumTypes().ToList();
        // A duplicate enum URI keeps the last definition for binding lookups, while the O-B17 loop
        // below still checks every listed definition.
        var enumByUri = new Dictionary<string, EnumerationType>(StringComparer.Ordinal);
        foreach (var enumType in enums)
        {
            enumByUri[enumType.Uri] = enumType;
        }
        var enumUris = enumByUri.Keys.ToList();

        foreach (var property in properties)
        {
            if (!string.IsNullOrEmpty(property.EnumType))
            {
                // A property with no range is compared as an empty string, so the binding is still
                // checked and, if it fails, the range shows as '(none)'.
                CheckEnumBinding(property.EnumType, property.Range ?? string.Empty, $"Property '{property.Uri}'", "rdfs:range",
                    $"/{property.Uri}/atlas:enumType", enumByUri, enumUris, knownClassUris, violations);
            }
            // Per-field enum bindings are checked against the field's overridden type.
            var fieldEnums = property.CompoundRange?.FieldEnumOverrides;
            if (fieldEnums is not null)
            {
                foreach (var (fieldName, enumUri) in fieldEnums)
                {
                    // A field bound to an enum without a type override is compared as an empty
                    // string, so O-B16 fails it against any non-empty key type.
                    property.CompoundRange!.FieldTypeOverrides.TryGetValue(fieldName, out var overrideType);
                    CheckEnumBinding(enumUri, overrideType ?? string.Empty, $"Property '{property.Uri}' field '{fieldName}'", "owl:allValuesFrom",
                        $"/{property.Uri}/rdfs:range/owl:Restriction[{fieldName}]/atlas:enumType", enumByUri, enumUris, knownClassUris,
                        violations);
                }
            }
        }

        // O-B17 over the enums themselves — a well-formed binding is worthless if what it binds to
        // cannot satisfy a lookup. These are independent of any binding existing:
        // an unused enum is still malformed.
        foreach (var enumType in enums)
        {
            // A missing and an unsupported key type are mutually exclusive findings; either one
            // also turns off the per-member key-literal check below.
            if (string.IsNullOrEmpty(enumType.KeyType))
            {
                violations.Add(EnumViolation("O-B17", enumType.Uri, "atlas:enumKeyType",
                    $"Enumeration Type '{enumType.Uri}' declares no atlas:enumKeyType. The key type is DECLARED, never inferred from a member: it exists before any member does, so an empty enum would have nothing to infer from and a populated one would infer order-dependently (ADR 030 decision 3)."));
            }
            else if (!SupportedEnumKeyTypes.Contains(enumType.KeyType))
            {
                violations.Add(EnumViolation("O-B17", enumType.Uri, "atlas:enumKeyType",
                    $"Enumeration Type '{enumType.Uri}' declares atlas:enumKeyType '{enumType.KeyType}'. " +
                    "Supported key types are xsd:integer, xsd:long, xsd:float, xsd:double, xsd:boolean and xsd:string — " +
                    "integer, boolean and string survive the JSON-LD round trip as native scalars; long, float and double persist as typed value objects (ADR 030)."));
            }

            // Names and keys are tracked per enum with ordinal sets, so 'Red' and 'red' count as
            // distinct names.
            var memberNames = new HashSet<string>(StringComparer.Ordinal);
            var memberKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var member in enumType.Members)
            {
                // A member without a name is identified by its key in later messages.
                var who = string.IsNullOrEmpty(member.Name) ? $"key '{member.Key}'" : $"'{member.Name}'";
                // The name checks form a chain: a blank or illegal name is reported once and never
                // added to memberNames, so it cannot also set off the duplicate finding.
                if (string.IsNullOrEmpty(member.Name))
                {
                    violations.Add(EnumViolation("O-B17", enumType.Uri, "atlas:enumMembers/atlas:enumName",
                        $"Enumeration Type '{enumType.Uri}' has a member (key '{member.Key}') with no " +
                        "atlas:enumName. The name is what a function body types and what codegen emits as a " +
                        "static member, so it cannot be absent — and it is deliberately NOT derived from rdfs:label (ADR 030 decision 4)."));
                }
                else if (!IsLegalEnumMemberName(member.Name))
                {
                    violations.Add(EnumViolation("O-B17", enumType.Uri, "atlas:enumMembers/atlas:enumName",
                        $"Enumeration Type '{enumType.Uri}' member atlas:enumName '{member.Name}' is " +
                        "not a legal identifier: a letter or underscore followed by letters, digits or underscores. The name IS the generated static member (ADR 030)."));
                }
                else if (!memberNames.Add(member.Name))
                {
                    violations.Add(EnumViolation("O-B17", enumType.Uri, "atlas:enumMembers/atlas:enumName",
                        $"Enumeration Type '{enumType.Uri}' declares atlas:enumName '{member.Name}' " +
                        "twice. Member names are unique WITHIN one enum — the same scoped-not-global rule a compound's field names follow."));
                }

                // Key literals are judged only against a supported key type; otherwise the
                // key-type finding above already covers the enum.
                if (!string.IsNullOrEmpty(enumType.KeyType) && SupportedEnumKeyTypes.Contains(enumType.KeyType)
                    && !IsValidEnumKeyLiteral(member.Key, enumType.KeyType))
                {
                    violations.Add(EnumViolation("O-B17", enumType.Uri, "atlas:enumMembers/atlas:enumKey",
                        $"Enumeration Type '{enumType.Uri}' member {who} has atlas:enumKey " +
                        $"'{member.Key}', which is not a valid literal of the enum's declared key type '{enumType.KeyType}'."));
                }
                // Duplicate keys are checked for every member, whatever the name and literal
                // results. With keys '1', '2', '1', the third member is reported.
                if (!memberKeys.Add(member.Key))
                {
                    violations.Add(EnumViolation("O-B17", enumType.Uri, "atlas:enumMembers/atlas:enumKey",
                        $"Enumeration Type '{enumType.Uri}' declares atlas:enumKey '{member.Key}' " +
                        $"twice (member {who}). The key set is closed and keys identify members on the wire, so duplicates are unresolvable."));
                }
            }
        }
    }

    /// <summary>
    /// Checks one binding of enumUri to a value typed actualType. If the URI is not a known enum,
    /// it reports O-B15 and picks the message by whether the URI is some other known class; the
    /// suggestion is drawn from enum URIs only. Otherwise it reports O-B16 unless the bound type
    /// equals the enum's key type. The pin checks reuse it with their own pointer and then relabel
    /// the rule id.
    /// </summary>
    private void CheckEnumBinding(
        string enumUri, string actualType, string subject, string typeRole,
        string pointer, Dictionary<string, EnumerationType> enumByUri, List<string> enumUris,
        HashSet<string> knownClassUris, List<ValidationViolation> violations)
    {
        if (!enumByUri.TryGetValue(enumUri, out var enumType))
        {
            var isClass = IsKnownClassUri(enumUri, knownClassUris);
            violations.Add(new(
                "O-B15", ValidationSeverity.Error,
                "ontology.jsonld",
                pointer,
                Message: isClass
                    ? $"{subject} binds atlas:enumType '{enumUri}', which resolves to a known class " +
                      "that is NOT an Enumeration Type. An enum is a class marked rdfs:subClassOf " +
                      "atlas:EnumerationType and carrying atlas:enumKeyType + atlas:enumMembers " +
                      "(ADR 030 decision 1); an ordinary entity class or a compound Data Type cannot type a value by a code list."
                    : $"{subject} references unresolved URI '{enumUri}' via atlas:enumType — the URI is " +
                      "not declared as an owl:Class in this ontology, its libraries, or atlas-core.",
                Suggestion: SuggestClass(enumUri, enumUris), InstanceId: null));
            return;
        }

        // O-B16: the enum ANNOTATES the type it is bound to, never replaces it — so the
        // two must agree, or the property's own values cannot be members of its own code list.
        var actualUri = ExpandXsdCurie(actualType);
        if (string.Equals(actualUri, enumType.KeyType, StringComparison.Ordinal))
        {
            return;
        }
        violations.Add(new(
            "O-B16", ValidationSeverity.Error,
            "ontology.jsonld",
            pointer,
            Message: $"{subject} binds Enumeration Type '{enumUri}', whose atlas:enumKeyType is " +
                     $"'{enumType.KeyType}', but its {typeRole} is " +
                     $"'{(string.IsNullOrEmpty(actualUri) ? "(none)" : actualUri)}'. An enum annotates the type it is " +
                     "bound to — it never replaces it — so the two must agree, or the property's values cannot be members of its own code list (ADR 030 decision 9).",
            Suggestion: $"Set the {typeRole} to '{enumType.KeyType}', or bind an Enumeration Type " +
                        $"whose key type is '{(string.IsNullOrEmpty(actualUri) ? "the property's own range" : actualUri)}'.", InstanceId: null));
    }

    /// <summary>
    /// Shared builder for O-B17 findings, with the pointer placed under the enum's own URI instead
    /// of a property.
    /// </summary>
    private static ValidationViolation EnumViolation(string ruleId, string enumUri, string pointerSuffix, string message) => new(
        ruleId, ValidationSeverity.Error,
        "ontology.jsonld",
        $"/{enumUri}/{pointerSuffix}",
        Message: message, InstanceId: null);

    // A member's key must be a literal of the enum's declared key type; any other key type
    // (xsd:string) admits every key.
    private static bool IsValidEnumKeyLiteral(string key, string keyType)
    {
        // Integer and long keys both parse as a 64-bit signed integer in invariant culture, so
        // '42' and '-7' pass while '1.5' and '1,000' fail. Float and double keys must parse and be
        // finite, which rejects 'NaN' and 'Infinity'. Boolean keys must be exactly lowercase
        // 'true' or 'false'.
        return keyType switch
        {
            $"{XsdNamespace}integer" => long.TryParse(key, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _),
            $"{XsdNamespace}long" => long.TryParse(key, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _),
            $"{XsdNamespace}float" => float.TryParse(key, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var single) && float.IsFinite(single),
            $"{XsdNamespace}double" => double.TryParse(key, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var doubled) && double.IsFinite(doubled),
            $"{XsdNamespace}boolean" => string.Equals(key, "true", StringComparison.Ordinal) || string.Equals(key, "false", StringComparison.Ordinal),
            _ => true,
        };
    }

    /// <summary>A bare <c>xsd:</c> CURIE expanded to its full namespace; any other value unchanged.</summary>
    private static string ExpandXsdCurie(string value)
    {
        return value.StartsWith(XsdCurie, StringComparison.Ordinal)
            ? string.Concat(XsdNamespace, value.AsSpan(XsdCurie.Length))
            : value;
    }

    // The xsd: CURIE prefix and the namespace it stands for.
    private const string XsdCurie = "xsd:";
    /// <summary>
    /// This literal must match the SupportedEnumKeyTypes entries exactly, since key types are
    /// compared ordinally against expansions built from it.
    /// </summary>
    private const string XsdNamespace = "http://www.w3.org/2001/XMLSchema#";

    // The full xsd: namespace shortened to its CURIE; any other value unchanged.
    private static string ToXsdCurie(string uri)
    {
        // The inverse of ExpandXsdCurie, used only to shorten types in O-B24 messages, turning the
        // full integer URI back into 'xsd:integer'.
        return uri.StartsWith(XsdNamespace, StringComparison.Ordinal)
            ? XsdCurie + uri[XsdNamespace.Length..]
            : uri;
    }

    /// <summary>
    /// Uses char.IsLetter and char.IsLetterOrDigit, so non-ASCII letters are accepted: '_open',
    /// 'Open2' and 'Größe' pass, while '2open', 'open-now' and 'has space' fail.
    /// </summary>
    private static bool IsLegalEnumMemberName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        if (!char.IsLetter(name[0]) && name[0] != '_')
        {
            return false;
        }
        for (int i = 1; i < name.Length; i++)
        {
            if (!char.IsLetterOrDigit(name[i]) && name[i] != '_')
            {
                return false;
            }
        }
        return true;
    }

    // Resolves a possibly-nested, dot-separated field path against a compound, walking each
    // ancestor segment to its (compound-typed) field's type. Returns the compound that declares
    // the final leaf field and the leaf field's name, or null when any segment does not resolve.
    private (string DefiningCompoundUri, string LeafFieldName)? ResolveFieldPath(string baseCompoundUri, string path)
    {
        // Every segment but the last must name a field typed by a compound the store knows; the
        // last only has to exist. For base Shape and path 'origin.x', the 'origin' field on Shape
        // must be typed by a compound such as Point, and the result is (Point, 'x'). A path
        // without dots checks the base directly, and an unknown base compound yields null.
        var segments = path.Split('.');
        var currentCompoundUri = baseCompoundUri;
        for (var i = 0; i < segments.Length - 1; i++)
        {
            var compound = _ontology.GetCompoundType(currentCompoundUri);
            var field = compound?.Fields.FirstOrDefault(f => string.Equals(f.Name, segments[i], StringComparison.Ordinal));
            if (field is null || string.IsNullOrEmpty(field.TypeUri))
            {
                return null;
            }
            if (_ontology.GetCompoundType(field.TypeUri) is null)
            {
                return null;
            }
            currentCompoundUri = field.TypeUri;
        }

        var finalCompound = _ontology.GetCompoundType(currentCompoundUri);
        var leafName = segments[^1];
        var exists = finalCompound is not null
            && finalCompound.Fields.Any(f => string.Equals(f.Name, leafName, StringComparison.Ordinal));
        return exists ? (currentCompoundUri, leafName) : null;
    }

    /// <summary>
    /// Dispatches on the strategy type. A property with no default config, or with another strategy
    /// kind, matches neither case and is skipped.
    /// </summary>
    private void AddDefaultConfigViolations(List<PropertyDefinition> properties, HashSet<string> knownPropertyUris, List<ValidationViolation> violations)
    {
        foreach (var prop in properties)
        {
            switch (prop.DefaultConfig?.Strategy)
            {
                case CalculatedStrategy calculated:
                    AddCalculatedDefaultConfigViolations(prop, calculated, knownPropertyUris, violations);
                    break;
                case StaticStrategy staticStrategy:
                    AddStaticDefaultConfigViolations(prop, staticStrategy, violations);
                    break;
            }
        }
    }

    /// <summary>
    /// O-B18 and O-B19 depend on the function resolving, while O-B20 runs over the arguments
    /// regardless, so a property with an unknown function can still report bad property references.
    /// </summary>
    private void AddCalculatedDefaultConfigViolations(
        PropertyDefinition prop,
        CalculatedStrategy calculated,
        HashSet<string> knownPropertyUris,
        List<ValidationViolation> violations)
    {
        var basePointer = $"/{prop.Uri}/atlas:hasPropertyConfig/strategy";
        var function = _ontology.GetFunction(calculated.FunctionUri);
        if (function is null)
        {
            // The set of known function URIs is built only on failure and passed through the
            // property-kind suggestion.
            var knownFunctionUris = _ontology.GetFunctions().Select(f => f.Uri).ToHashSet(StringComparer.Ordinal);
            violations.Add(new(
                "O-B18", ValidationSeverity.Error,
                "ontology.jsonld",
                $"{basePointer}/functionUri",
                Message: $"Property '{prop.Uri}' declares a class-level CalculatedStrategy " +
                         $"DefaultConfig referencing function URI '{calculated.FunctionUri}', " +
                         "which is not registered in this ontology, its libraries, or atlas-core.",
                Suggestion: SuggestProperty(calculated.FunctionUri, knownFunctionUris), InstanceId: null));
        }
        else
        {
            AddCalculatedArgumentParameterViolations(prop, calculated, function, basePointer, violations);
        }

        // A null argument list is treated as empty.
        var arguments = calculated.Arguments ?? [];
        for (var i = 0; i < arguments.Count; i++)
        {
            // Only property-reference arguments are checked here; other value sources are not
            // examined.
            if (arguments[i].ValueSource is PropertyReferenceSource propertyReference
                && !knownPropertyUris.Contains(propertyReference.PropertyUri))
            {
                violations.Add(new(
                    "O-B20", ValidationSeverity.Error,
                    "ontology.jsonld",
                    $"{basePointer}/arguments/{i}/propertyUri",
                    Message: $"Property '{prop.Uri}' DefaultConfig CalculatedStrategy argument " +
                             $"'{arguments[i].ParameterName}' has a propertyRef targeting property " +
                             $"URI '{propertyReference.PropertyUri}', which is not registered in this " +
                             "ontology, its libraries, or atlas-core.",
                    Suggestion: SuggestProperty(propertyReference.PropertyUri, knownPropertyUris), InstanceId: null));
            }
        }
    }

    /// <summary>
    /// Resolves each argument's parameter binding against the function, then warns about parameters
    /// left unbound. A binding is tried first as a full predicate URI, then as a name.
    /// parameterByName still holds the first parameter of an ambiguous name, so the ambiguity test
    /// must come before the name lookup or an ambiguous binding would quietly resolve.
    /// </summary>
    private void AddCalculatedArgumentParameterViolations(
        PropertyDefinition prop,
        CalculatedStrategy calculated,
        FunctionDefinition function,
        string basePointer,
        List<ValidationViolation> violations)
    {
        var parameters = function.Parameters ?? [];
        var parameterPredicates = new HashSet<string>(parameters.Select(p => p.PredicateUri), StringComparer.Ordinal);
        var parameterByName = new Dictionary<string, string>(StringComparer.Ordinal);
        var ambiguousNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var parameter in parameters)
        {
            // TryAdd keeps the first parameter for each name and records any repeat as ambiguous;
            // two parameters both named 'rate' make 'rate' unusable as a bare binding.
            if (!parameterByName.TryAdd(parameter.Name, parameter.PredicateUri))
            {
                ambiguousNames.Add(parameter.Name);
            }
        }

        // Rendered once and reused in every O-B19 message.
        var declared = parameters.Count == 0
            ? "(none — this function declares no parameters)"
            : string.Join(", ", parameters.Select(p => $"'{p.PredicateUri}'"));

        // Collects the predicate URIs some argument reached, whatever form the binding used, for
        // the unbound-parameter warning below.
        var resolvedPredicates = new HashSet<string>(StringComparer.Ordinal);
        var arguments = calculated.Arguments ?? [];

        for (var i = 0; i < arguments.Count; i++)
        {
            var argument = arguments[i];
            // A null parameter name is treated as an empty string and reported as unresolved
            // unless it matches a declared parameter.
            var bound = argument.ParameterName ?? string.Empty;
            var parameterPointer = $"{basePointer}/arguments/{i}/parameter";

            if (parameterPredicates.Contains(bound))
            {
                resolvedPredicates.Add(bound);
                continue;
            }
            if (ambiguousNames.Contains(bound))
            {
                violations.Add(new(
                    "O-B19", ValidationSeverity.Error,
                    "ontology.jsonld",
                    parameterPointer,
                    Message: $"Property '{prop.Uri}' DefaultConfig CalculatedStrategy binds " +
                             $"argument parameter '{bound}', which is ambiguous — function " +
                             $"'{calculated.FunctionUri}' declares more than one parameter with " +
                             $"that name. Use the full parameter predicate URI. Declared " +
                             $"parameters: {declared}.", InstanceId: null));
                continue;
            }
            if (parameterByName.TryGetValue(bound, out var resolvedPredicate))
            {
                resolvedPredicates.Add(resolvedPredicate);
                continue;
            }
            violations.Add(new(
                "O-B19", ValidationSeverity.Error,
                "ontology.jsonld",
                parameterPointer,
                Message: $"Property '{prop.Uri}' DefaultConfig CalculatedStrategy binds " +
                         $"argument parameter '{bound}', which does not resolve to any declared " +
                         $"parameter of function '{calculated.FunctionUri}'. Accepted forms: the " +
                         $"bare parameter name or its full predicate URI. Declared parameters: " +
                         $"{declared}.",
                Suggestion: SuggestProperty(bound, parameterPredicates), InstanceId: null));
        }

        // This is a warning, not an error. With parameters 'base' and 'rate' and a single argument
        // bound to 'base', 'rate' is reported as unbound. An ambiguous or unresolved argument does
        // not count as binding any parameter.
        foreach (var parameter in parameters)
        {
            if (resolvedPredicates.Contains(parameter.PredicateUri))
            {
                continue;
            }
            violations.Add(new(
                "O-B19", ValidationSeverity.Warning,
                "ontology.jsonld",
                $"{basePointer}/arguments",
                Message: $"Property '{prop.Uri}' DefaultConfig CalculatedStrategy leaves function " +
                         $"parameter '{parameter.PredicateUri}' (name '{parameter.Name}') unbound; it defaults to " +
                         "null/0 at runtime, which commonly makes the calculated value 0.", InstanceId: null));
        }
    }

    /// <summary>
    /// O-B21 hands literal checking to StaticLiteralRangeChecker and wraps its message; a null
    /// result means the value is acceptable.
    /// </summary>
    private void AddStaticDefaultConfigViolations(PropertyDefinition prop, StaticStrategy @static, List<ValidationViolation> violations)
    {
        // O-B21 validates only scalar defaults of datatype properties.
        if (prop.IsObjectProperty || @static.Value is null)
        {
            return;
        }

        var error = StaticLiteralRangeChecker.CheckStaticLiteral(
            _ontology, prop.Uri, prop, @static.Value);
        if (error is null)
        {
            return;
        }

        violations.Add(new ValidationViolation(
            "O-B21", ValidationSeverity.Error,
            "ontology.jsonld",
            $"/{prop.Uri}/atlas:hasPropertyConfig/strategy/value",
            Message: $"Property '{prop.Uri}' declares a class-level StaticStrategy DefaultConfig: {error}", InstanceId: null));
    }

    /// <summary>
    /// Filters in this order: vocabulary-namespace properties, blank or XSD ranges, ranges outside
    /// NodeBase, then compound and enum ranges. Whatever remains has an entity type as its value
    /// and is reported as O-B22, the one rule listed as fatal.
    /// </summary>
    private void AddEntityRangedPropertyViolations(
        List<PropertyDefinition> properties,
        Func<string, string, bool> isSubClassOf,
        List<ValidationViolation> violations)
    {
        // O-B22 — an entity node type is never a property's value. The check is scoped to
        // user properties; the atlas vocabulary's own terms are not under review.
        foreach (var property in properties)
        {
            if (property.Uri.StartsWith("urn:atlas:vocab:", StringComparison.Ordinal))
            {
                continue;
            }
            var range = property.Range;
            if (string.IsNullOrEmpty(range) || IsXsdType(range))
            {
                continue;
            }
            // Ranges the subclass test does not place under NodeBase are not checked further.
            if (!isSubClassOf(range, "urn:atlas:vocab:NodeBase"))
            {
                continue;
            }
            // Data types and enumerations are values, not entities.
            if (isSubClassOf(range, "urn:atlas:vocab:CompoundPropertyType")
                || isSubClassOf(range, "urn:atlas:vocab:EnumerationType"))
            {
                // Compound and enum ranges sit under NodeBase as well, which is why they are
                // excluded only after the NodeBase test.
                continue;
            }
            violations.Add(new(
                "O-B22", ValidationSeverity.Error,
                "ontology.jsonld",
                $"/{property.Uri}/rdfs:range",
                Message: $"Property '{property.Uri}' has the entity type '{range}' as its " +
                         $"value type. An entity is never a property's value: make " +
                         $"'{range}' a data type (its attached properties become " +
                         $"fields) or give '{property.Uri}' a primitive or data-type " +
                         $"value type.", InstanceId: null));
        }
    }

    // Entities and user relationship specs declare properties by URI. If a pin resolves the type, compile that
    // type; if not, fail here instead of falling through to primitive casting.
    private void AddUnresolvedLeafViolations(
        List<PropertyDefinition> properties,
        List<RelationshipDefinition> relationships,
        List<ValidationViolation> violations)
    {
        // Covers two kinds of owner: concrete entity node types with their attached properties and
        // pins, then non-abstract relationships with the properties they list.
        foreach (var node in _ontology.GetNodeTypes())
        {
            if (node.Kind != NodeKind.Entity || node.IsAbstract)
            {
                continue;
            }
            foreach (var prop in node.Properties)
            {
                AddUnresolvedLeafViolation(node.Uri, node.SourceLibrary, prop, node.PropertyPins, violations);
            }
        }

        // Relationships list property URIs, so they are resolved to definitions here; a URI with
        // no definition is skipped, leaving it to O-B1.
        var propByUri = new Dictionary<string, PropertyDefinition>(StringComparer.Ordinal);
        foreach (var prop in properties)
        {
            propByUri[prop.Uri] = prop;
        }

        foreach (var relationship in relationships)
        {
            if (relationship.IsAbstract)
            {
                continue;
            }
            foreach (var propertyUri in relationship.Properties)
            {
                if (propByUri.TryGetValue(propertyUri, out var prop))
                {
                    AddUnresolvedLeafViolation(
                        relationship.Uri, relationship.SourceLibrary, prop,
                        relationship.PropertyPins ?? [], violations);
                }
            }
        }
    }

    // Shares the resolver loader/runtime use, so validation cannot diverge from generation.
    private static void AddUnresolvedLeafViolation(
        string classUri,
        string? classLibrary,
        PropertyDefinition prop,
        IReadOnlyList<PropertyPin> pins,
        List<ValidationViolation> violations)
    {
        // A property with no open leaves is fully typed and needs no pin. Otherwise
        // PropertyDeferral.Subtract removes the leaves the owner's pins close, and any remainder
        // becomes one O-B23 finding naming what is still open.
        var leaves = prop.OpenLeaves;
        if (leaves is null || leaves.Count == 0)
        {
            return;
        }
        // The vocabulary's own terms are not checked.
        if (prop.Uri.StartsWith("urn:atlas:vocab:", StringComparison.Ordinal))
        {
            return;
        }

        var unresolved = PropertyDeferral.Subtract(leaves, prop.Uri, pins);
        if (unresolved.Count == 0)
        {
            return; // fully pinned
        }

        var propName = UrnHelper.ExtractLocalName(prop.Uri);
        var typeName = UrnHelper.ExtractLocalName(classUri);
        var message =
            $"Type '{typeName}' uses property '{propName}' with an unresolved type " +
            $"({PropertyDeferral.Describe(unresolved)}), so '{typeName}' cannot compile. " +
            $"Pin it on '{typeName}' or on '{propName}'.";

        // The message tail depends on where the property and the class come from. If both come
        // from the same library, the tail says to fix it there. A library property on a local
        // class can be pinned locally or in the library. A library property on a class from
        // another library is pinned in the property's library. A local property on a library class
        // is fixed in the class's library. When both are local, no tail is added.
        if (prop.SourceLibrary is not null &&
            string.Equals(prop.SourceLibrary, classLibrary, StringComparison.Ordinal))
        {
            // Both come from the same library — say "edit the library", not "use a pin".
            message += $" Both come from library '{prop.SourceLibrary}'; fix it there.";
        }
        else if (prop.SourceLibrary is not null && classLibrary is null)
        {
            // A consumer using a library's property may pin it locally or in the library.
            message += $" '{propName}' comes from library '{prop.SourceLibrary}'; pin it on '{typeName}' here, or in '{prop.SourceLibrary}'.";
        }
        else if (prop.SourceLibrary is not null)
        {
            message += $" '{propName}' comes from library '{prop.SourceLibrary}'; pin it there.";
        }
        else if (classLibrary is not null)
        {
            message += $" '{typeName}' comes from library '{classLibrary}'; fix it there.";
        }

        violations.Add(new(
            "O-B23", ValidationSeverity.Error,
            "ontology.jsonld",
            $"/{classUri}/rdfs:subClassOf/owl:Restriction[{prop.Uri}]",
            Message: message, InstanceId: null));
    }

    /// <summary>
    /// Checks every pin a class declares itself under O-B24, for entity node types and
    /// relationships that carry pins. A pin must target a property the class uses, and each
    /// override must be narrowable and a member of the allowed types. A direct superclass's pin on
    /// the same leaf is final, and each field enum binding is checked the same way a property's is.
    /// One pin can yield several findings.
    /// </summary>
    private void AddPinViolations(
        List<PropertyDefinition> properties,
        List<RelationshipDefinition> relationships,
        HashSet<string> knownClassUris,
        List<ValidationViolation> violations)
    {
        // Finds each pinned property's definition; a duplicate URI keeps the last definition.
        var propByUri = new Dictionary<string, PropertyDefinition>(StringComparer.Ordinal);
        foreach (var property in properties)
        {
            propByUri[property.Uri] = property;
        }
        // The complete enum map, loaded once when the first pin needs it, so a pin's enum
        // binding does not depend on declaration order.
        Dictionary<string, EnumerationType>? enumByUri = null;

        // Shared by node types and relationships: checks the pins a class declares itself.
        void CheckOwner(string classUri, IReadOnlyList<string> usedPropertyUris, IReadOnlyList<PropertyPin> effectivePins)
        {
            // Only the pins this class declares are judged, so a pin that also appears among other
            // classes' effective pins is checked once, on the class that declares it.
            var declaredOnThisClass = effectivePins
                .Where(p => string.Equals(p.DeclaredOnUri, classUri, StringComparison.Ordinal))
                .ToList();
            if (declaredOnThisClass.Count == 0)
            {
                return;
            }

            // Built on first use. Grouping keeps the last enum for a repeated URI, matching the
            // overwrite behaviour of AddEnumTypeViolations.
            enumByUri ??= _ontology.GetEnumTypes()
                .GroupBy(e => e.Uri, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);

            // The pins the direct superclasses declare, with the class that declares each.
            var ancestorPins = _ontology.GetDirectSuperClasses(classUri)
                .Where(a => !string.Equals(a, classUri, StringComparison.Ordinal))
                .SelectMany(a => _ontology.GetDeclaredPropertyPins(a).Select(p => (Source: a, Pin: p)))
                .ToList();

            var typeName = UrnHelper.ExtractLocalName(classUri);

            foreach (var pin in declaredOnThisClass)
            {
                // A pin on an unknown property leaves target null and is reported as unused below.
                propByUri.TryGetValue(pin.PropertyUri, out var target);
                var propName = UrnHelper.ExtractLocalName(pin.PropertyUri);
                var pointer = $"/{classUri}/rdfs:subClassOf/owl:Restriction[{pin.PropertyUri}]/owl:allValuesFrom";

                void Report(string message)
                {
                    violations.Add(new(
                        "O-B24", ValidationSeverity.Error,
                        "ontology.jsonld", pointer,
                        Message: message, InstanceId: null));
                }

                // A pin counts as used only if the owner's used-property list contains its URI;
                // that list is node.Properties for entities and relationship.Properties for
                // relationships.
                if (target is null || !usedPropertyUris.Contains(pin.PropertyUri, StringComparer.Ordinal))
                {
                    Report($"Type '{typeName}' pins property '{propName}', which it does not use. " +
                           $"Attach '{propName}' to '{typeName}' or an ancestor, or remove the pin.");
                    continue;
                }

                foreach (var (path, newType) in pin.FieldTypeOverrides)
                {
                    // An empty path pins the property's own value type; otherwise the path names a
                    // field, so path 'origin.x' on property 'shape' gives the key
                    // 'shape.origin.x'.
                    var overrideKey = path.Length == 0 ? propName : $"{propName}.{path}";
                    IReadOnlyList<string> allowed;
                    string where;

                    if (path.Length == 0)
                    {
                        // A value type pin on the property itself: only a union value type can be narrowed.
                        var unionMembers = target.UnionMembers ?? [];
                        // Fewer than two union members leaves nothing to narrow, so the value-type
                        // pin is reported and no range check follows.
                        if (unionMembers.Count < 2)
                        {
                            Report($"Type '{typeName}' pins the value type of '{propName}', whose type is not a union.");
                            continue;
                        }
                        // where is a format template whose {0} is later filled with the local
                        // names of the allowed members.
                        allowed = unionMembers;
                        where = "its declared range '{0}'";
                    }
                    else
                    {
                        // Field pins resolve against the property's own compound range, using the
                        // same path walk as O-B7.
                        var typeAbove = target.CompoundRange;
                        var resolvedAbove = typeAbove is null ? null : ResolveFieldPath(typeAbove.BaseCompoundUri, path);
                        if (typeAbove is null || resolvedAbove is null)
                        {
                            Report(typeAbove is null
                                ? $"Type '{typeName}' pins '{overrideKey}', but '{propName}' has no data type to resolve it against."
                                : $"Type '{typeName}' pins '{overrideKey}', which does not resolve to a field of base compound " +
                                  $"'{UrnHelper.ExtractLocalName(typeAbove.BaseCompoundUri)}'.");
                            continue;
                        }

                        // A property's own data type already fixes this field; a type pin is a second answer.
                        if (typeAbove.FieldTypeOverrides.TryGetValue(path, out var fixedByTheTypeAbove))
                        {
                            // A field already narrowed by the property's own specialization cannot
                            // be pinned again; the message shows the fixed type in CURIE form.
                            Report($"Type '{typeName}' pins '{overrideKey}', which property '{propName}' already fixes to " +
                                   $"'{ToXsdCurie(fixedByTheTypeAbove)}'. A property pin is final; remove the type pin.");
                            continue;
                        }

                        var (definingCompoundUri, leafFieldName) = resolvedAbove.Value;
                        // An empty declared range leaves allowed empty, and the membership check
                        // below then accepts any type.
                        allowed = _ontology.GetCompoundFieldRange(definingCompoundUri, leafFieldName).ToList();
                        where = $"the field's declared range '{{0}}' on compound '{UrnHelper.ExtractLocalName(definingCompoundUri)}'";
                    }

                    // Only an ancestor pin is final: a subtype only pins a leaf its ancestors left open.
                    var ancestor = ancestorPins.FirstOrDefault(a =>
                        string.Equals(a.Pin.PropertyUri, pin.PropertyUri, StringComparison.Ordinal)
                        && a.Pin.FieldTypeOverrides.ContainsKey(path));
                    // Only the pins declared by direct superclasses are consulted, and a matching
                    // one takes precedence over the range check: a leaf an ancestor already pinned
                    // is reported as fixed, whatever type the subtype chooses.
                    if (ancestor.Pin is not null)
                    {
                        Report($"Type '{typeName}' pins '{overrideKey}', which its ancestor " +
                            $"'{UrnHelper.ExtractLocalName(ancestor.Source)}' already fixes to " +
                            $"'{ToXsdCurie(ancestor.Pin.FieldTypeOverrides[path])}'. " + $"A subtype only pins a leaf its ancestors left open.");
                    }
                    else if (allowed.Count > 0 && !allowed.Contains(newType, StringComparer.Ordinal))
                    {
                        // string.Format fills the template's {0}; the doubled braces in the
                        // interpolated template above survive interpolation as a literal {0} for
                        // this call.
                        var locations = string.Format(where, string.Join(", ", allowed.Select(PropertyDeferral.LocalName)));
                        Report(path.Length == 0
                            ? $"Type '{typeName}' pins the value type of '{propName}' to '{ToXsdCurie(newType)}', " +
                              $"which is not a member of {locations}."
                            : $"Type '{typeName}' pins '{overrideKey}' to '{ToXsdCurie(newType)}', " +
                              $"which is not a member of {locations}.");
                    }
                }

                // The same rule for a FIELD's enum binding: the pinned enum must type-match the field's own type.
                if (pin.FieldEnumOverrides is { Count: > 0 } enumOverrides)
                {
                    // enumByUri is non-null here because it was loaded before the loop over pins
                    // began.
                    var knownEnumUris = enumByUri.Keys.ToList();
                    foreach (var (path, enumUri) in enumOverrides)
                    {
                        // A field enum pin is compared against the same pin's type override for
                        // that path, or against an empty string when there is none.
                        pin.FieldTypeOverrides.TryGetValue(path, out var overrideType);
                        var overrideKeyE = path.Length == 0 ? propName : $"{propName}.{path}";
                        // CheckEnumBinding writes to a scratch list so its O-B15 and O-B16
                        // findings can be relabelled as O-B24 through a record copy before joining
                        // the main list.
                        var cvQ = new List<ValidationViolation>();
                        CheckEnumBinding(
                            enumUri, overrideType ?? string.Empty, $"Type '{typeName}' pin on '{overrideKeyE}'", "owl:allValuesFrom",
                            $"/{classUri}/rdfs:subClassOf/owl:Restriction[{pin.PropertyUri}]/atlas:enumType",
                            enumByUri, knownEnumUris, knownClassUris, cvQ);
                        foreach (var v in cvQ)
                        {
                            violations.Add(v with { RuleId = "O-B24" });
                        }
                    }
                }
            }
        }

        foreach (var node in _ontology.GetNodeTypes())
        {
            // Only entity node types are checked, and only when they carry pins.
            if (node.Kind != NodeKind.Entity || node.PropertyPins.Count == 0)
            {
                continue;
            }
            CheckOwner(node.Uri, node.Properties.Select(p => p.Uri).ToList(), node.PropertyPins);
        }

        // Relationships carry property pins too; they are checked against the relationship's own properties.
        foreach (var relationship in relationships)
        {
            // Relationship pins may be null; null and empty both mean there is nothing to check.
            var pins = relationship.PropertyPins;
            if (pins is null || pins.Count == 0)
            {
                continue;
            }
            CheckOwner(relationship.Uri, relationship.Properties, pins);
        }
    }

    /// <summary>
    /// Walks up rdfs:subClassOf depth-first, keeping the current chain in path for order and in
    /// pathSet for quick membership; meeting a class already on the chain closes a cycle. For A → B
    /// → A started at A, the path reaches [A, B], A is met again, and the cycle [A, B, A] gives the
    /// key 'A→B'. The later start at B finds [B, A, B], which maps to the same key and is dropped.
    /// </summary>
    private void DetectSubClassOfCycle(
        string startUri,
        List<string> path,
        HashSet<string> pathSet,
        HashSet<string> reportedCycles,
        List<ValidationViolation> violations)
    {
        if (pathSet.Contains(startUri))
        {
            var cycleStart = path.IndexOf(startUri);
            // path and pathSet are kept in step, so a miss here only returns without reporting.
            if (cycleStart < 0)
            {
                return;
            }
            var cycle = path.GetRange(cycleStart, path.Count - cycleStart);
            cycle.Add(startUri);
            if (!reportedCycles.Add(CanonicaliseCycle(cycle)))
            {
                return;
            }
            var rendered = string.Join(" → ", cycle);
            // The pointer names the first class on the chain as found, not the smallest one used
            // for the key.
            violations.Add(new(
                "O-B2", ValidationSeverity.Error,
                "ontology.jsonld",
                $"/{cycle[0]}/rdfs:subClassOf",
                Message: $"rdfs:subClassOf cycle detected: {rendered}.", InstanceId: null));
            return;
        }

        path.Add(startUri);
        pathSet.Add(startUri);
        // The finally pops this class on every exit, so siblings explored next see only their own
        // ancestors on the chain. Without it, a class reached through two branches of a diamond
        // would be mistaken for a cycle.
        try
        {
            foreach (var sup in _ontology.GetDirectSuperClasses(startUri))
            {
                if (!string.IsNullOrEmpty(sup))
                {
                    DetectSubClassOfCycle(sup, path, pathSet, reportedCycles, violations);
                }
            }
        }
        finally
        {
            path.RemoveAt(path.Count - 1);
            pathSet.Remove(startUri);
        }
    }

    // A cycle (closing element repeated at the end) rotated to start at its ordinally smallest
    // member, so the same cycle found from different starts is reported once.
    private static string CanonicaliseCycle(List<string> cycle)
    {
        // Drops the repeated closing element, then rotates so the ordinally smallest URI leads:
        // [C, A, B, C] becomes 'A→B→C'. Rotation keeps direction, so only the same cycle maps to
        // one key. A one-element input has no members and yields an empty string.
        var members = cycle.Take(cycle.Count - 1).ToList();
        if (members.Count == 0)
        {
            return string.Empty;
        }
        var smallest = 0;
        for (var i = 1; i < members.Count; i++)
        {
            if (string.CompareOrdinal(members[i], members[smallest]) < 0)
            {
                smallest = i;
            }
        }
        return string.Join("→", members.Skip(smallest).Concat(members.Take(smallest)));
    }

    /// <summary>
    /// A URI resolves if it is a declared class or one of the fixed atlas-core terms; blank input
    /// never resolves.
    /// </summary>
    private static bool IsKnownClassUri(string uri, HashSet<string> knownClassUris)
    {
        if (string.IsNullOrEmpty(uri))
        {
            return false;
        }
        return knownClassUris.Contains(uri) || WellKnownVocabUris.Contains(uri);
    }

    /// <summary>
    /// This is a prefix test only: any string starting with 'xsd:' or the full XMLSchema namespace
    /// counts, whether or not its local name is a real datatype.
    /// </summary>
    private static bool IsXsdType(string uri)
    {
        return !string.IsNullOrEmpty(uri)
            && (uri.StartsWith(XsdCurie, StringComparison.Ordinal) || uri.StartsWith(XsdNamespace, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns a ready 'Did you mean' sentence, or null when the service finds nothing, and callers
    /// store the result as the finding's suggestion.
    /// </summary>
    private string? SuggestClass(string badUri, IEnumerable<string> candidates)
    {
        var suggestion = _suggestion.Suggest(badUri, candidates, SuggestionKind.Class);
        return suggestion is null ? null : $"Did you mean '{suggestion}'?";
    }

    /// <summary>
    /// Same shape as SuggestClass with the property kind. Besides properties, it is also used for
    /// function URIs and parameter predicates.
    /// </summary>
    private string? SuggestProperty(string badUri, IEnumerable<string> candidates)
    {
        var suggestion = _suggestion.Suggest(badUri, candidates, SuggestionKind.Property);
        return suggestion is null ? null : $"Did you mean '{suggestion}'?";
    }

    /// <summary>
    /// Builds the O-B1 finding for a property's own cross-reference. The caller supplies the
    /// pointer, role term and candidate set, and the suggestion always uses the class kind.
    /// </summary>
    private ValidationViolation UnresolvedCrossRef(string propertyUri, string badUri, string pointer, IEnumerable<string> candidateSet, string role) => new(
        "O-B1", ValidationSeverity.Error,
        "ontology.jsonld", pointer,
        Message: $"Property '{propertyUri}' references unresolved URI '{badUri}' via {role} — " +
                 "the URI is not declared as an owl:Class, owl:DatatypeProperty, or owl:ObjectProperty " +
                 "in this ontology, its libraries, or atlas-core.",
        Suggestion: SuggestClass(badUri, candidateSet), InstanceId: null);
}
