using System.Text.Json;
using Selravo.Atlas.Infrastructure.Persistence.Validation.Pipeline;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// Ontology Format structural rule cluster, operating on the raw parsed JSON-LD graph rather than on
/// the populated <see cref="IOntologyStore"/>. Because several checks here are exactly the conditions
/// under which the populated store would <i>not</i> build cleanly, these checks deliberately
/// introspect the source graph instead of going through the loaded store.
/// </summary>
/// <remarks>
/// Phase is <see cref="ValidationPhase.OntologyFormat"/>.
///
/// Implements the <see cref="IValidationRule"/> contract through <see cref="Apply"/> so the registry
/// can pick it up alongside the other built-in rules. Callers wanting a focused run can also invoke
/// <see cref="Validate"/> directly (the result is equivalent to <c>Apply</c> against a fresh
/// <see cref="ValidationContext"/>).
/// </remarks>
public sealed class OntologyFormatRules : IValidationRule
{
    /// <summary>
    /// Every id this rule can emit must appear here, including those produced by the OWL-DL scan.
    /// </summary>
    private static readonly IReadOnlyCollection<string> _ruleIds = new[]
    {
        "O-A1",
        "O-A2",
        "O-A3",
        "O-A4",
        "O-A5",
        "O-A6",
        "O-A7",
        "O-A8",
        "O-A9",
        "O-A10",
        "O-A11",
        "O-A12",
        "O-A13",
        "O-A14",
        "O-A15",
        "O-A16",
        "O-A17",
        "O-A18",
    };

    /// <summary>
    /// These are the ids exposed through FatalRuleIds: an unparseable file and a bad envelope.
    /// </summary>
    private static readonly IReadOnlyCollection<string> _fatalRuleIds = new[]
    {
        "O-A1",
        "O-A2",
    };

    /// <summary>
    /// Well-known prefixes always considered declared:
    /// <c>xsd</c>, <c>rdf</c>, <c>rdfs</c>, <c>owl</c>, <c>atlas</c>. These bindings remain available
    /// regardless of whether they appear in any individual pack's <c>@context</c>; any other prefix
    /// must be declared by the pack's <c>@context</c> for <see cref="IsAcceptableUri"/> to accept it.
    /// </summary>
    private static readonly HashSet<string> WellKnownPrefixes = new(StringComparer.Ordinal)
    {
        "xsd",
        "rdf",
        "rdfs",
        "owl",
        "atlas"
    };

    private readonly IOntologyStore _ontology;

    /// <summary>
    /// Construct the rule, injecting the ontology store, which supplies the loaded entry-point path
    /// and the current domain name.
    /// </summary>
    public OntologyFormatRules(IOntologyStore ontology)
    {
        _ontology = ontology ?? throw new ArgumentNullException(nameof(ontology));
    }

    /// <inheritdoc/>
    public ValidationPhase Phase => ValidationPhase.OntologyFormat;

    /// <inheritdoc/>
    public IReadOnlyCollection<string> RuleIds => _ruleIds;

    /// <inheritdoc/>
    public IReadOnlyCollection<string> FatalRuleIds => _fatalRuleIds;

    /// <inheritdoc/>
    public void Apply(ValidationContext context)
    {
        // Every call re-reads and re-parses the entry-point file; nothing is cached between runs.
        foreach (ValidationViolation violation in ProduceViolations())
            context.Report(Scope.Pass, violation);
    }

    /// <summary>
    /// Run every Ontology Format check against the store's loaded entry-point file and return the
    /// resulting violations in the order the checks fire (file-level first, then per-entry). Exposed
    /// as <c>internal</c> so focused unit tests can drive the cluster directly without constructing a
    /// <see cref="ValidationContext"/>.
    /// </summary>
    internal ValidationResult Validate()
    {
        List<ValidationViolation> violations = ProduceViolations();
        return new ValidationResult(violations);
    }

    /// <summary>
    /// Build the Ontology Format cluster's violations from the store's loaded entry-point file. A
    /// missing or unreadable file yields no violations; a file that is not parseable JSON yields a
    /// single <c>O-A1</c> violation and nothing else. Violations name the ontology file as
    /// <c>ontology.jsonld</c> rather than by its on-disk path.
    /// </summary>
    private List<ValidationViolation> ProduceViolations()
    {
        List<ValidationViolation> violations = new();

        string entryPoint = _ontology.LoadedEntryPointPath;
        // With no loaded entry point, or a path that no longer exists, the cluster reports nothing
        // rather than failing.
        if (string.IsNullOrEmpty(entryPoint) || !File.Exists(entryPoint))
            return violations;

        // Every violation names this fixed file name rather than the on-disk path, so reports do
        // not depend on where the pack is checked out.
        string nativePath = "ontology.jsonld";

        string json;
        try
        {
            json = File.ReadAllText(entryPoint);
        }
        catch
        {
            return violations;
        }

        JsonDocument nativeDoc;
        try
        {
            nativeDoc = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            // JsonException reports zero-based LineNumber and BytePositionInLine, so both get 1
            // added for the message. A failure on the first line at byte offset 4 reads "at line
            // 1, column 5". The column counts UTF-8 bytes, not characters, so multi-byte text
            // before the error pushes it right.
            string lineInfo = ex.LineNumber.HasValue && ex.BytePositionInLine.HasValue
                ? $" at line {ex.LineNumber.Value + 1}, column {ex.BytePositionInLine.Value + 1}"
                : string.Empty;
            violations.Add(new ValidationViolation(
                "O-A1",
                ValidationSeverity.Error,
                FilePath: nativePath,
                JsonPointer: null,
                Message: $"Ontology file is not parseable JSON{lineInfo}: {ex.Message}", InstanceId: null));
            // Once the JSON does not parse, no structural check can run, so O-A1 is the only
            // violation returned.
            return violations;
        }

        // The parsed document rents pooled buffers and is disposed when the in-process checks
        // finish. The OWL-DL scan that follows re-reads the file from disk and does not use this
        // document.
        using (JsonDocument doc = nativeDoc)
        {
            // The envelope check runs first so its violations lead the list; the rules after it
            // each re-test the root shape on their own.
            ValidateOATwo_Envelope(doc, nativePath, violations);

            // Prefixes are gathered once and reused, because only O-A4 consults them.
            HashSet<string> declaredPrefixes = ExtractDeclaredPrefixes(doc.RootElement);

            ValidateOAThree_GraphEntries(doc, nativePath, violations);
            ValidateOAFour_UriConvention(doc, declaredPrefixes, nativePath, violations);
            ValidateOAFive_NoDuplicateIds(doc, nativePath, violations);
            ValidateOASix_PropertiesHaveDomainAndRange(doc, nativePath, violations);
            ValidateOATwelve_NoLegacyDomainOnProperty(doc, nativePath, violations);
            ValidateOASeven_ClassesHaveSubClassOf(doc, nativePath, violations);
            ValidateOAEight_RelationshipRestrictions(doc, nativePath, violations);
            ValidateOANine_RangeKindDispatch(doc, nativePath, violations);
            ValidateOAEleven_UnionHasTwoDistinctMembers(doc, nativePath, violations);
            ValidateOATen_LibraryRefsResolve(doc, entryPoint, nativePath, violations);
            // atlas:inverseName becomes the local name of an IRI — verify each value is a well-formed
            // identifier before it is ever minted.
            ValidateOAEighteen_InverseNameWellFormed(doc, nativePath, violations);
        }

        // OA-13 (owl:sameAs not asserted), OA-14 (no punned names) and OA-15 (OWL-DL axiom triple shape)
        // all operate on the raw triple shape, so they scan the native entry-point file directly.
        violations.AddRange(OwlDlConformance.Scan(new[] { entryPoint }, nativePath));

        return violations;
    }

    /// <summary>
    /// Walk the document's root-level <c>@context</c> block and collect declared prefix names.
    /// A <c>@context</c> may be a single object, a single string (a library reference), or an array
    /// mixing the two.
    /// </summary>
    private static HashSet<string> ExtractDeclaredPrefixes(JsonElement root)
    {
        // This copies the static well-known set into a fresh set, so adding pack prefixes never
        // mutates WellKnownPrefixes across runs.
        HashSet<string> prefixes = new(WellKnownPrefixes, StringComparer.Ordinal);
        if (root.ValueKind != JsonValueKind.Object)
            return prefixes;
        if (!root.TryGetProperty("@context", out JsonElement ctx))
            return prefixes;
        CollectPrefixesFrom(ctx, prefixes);
        return prefixes;
    }

    private static void CollectPrefixesFrom(JsonElement ctx, HashSet<string> sink)
    {
        switch (ctx.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (JsonProperty prop in ctx.EnumerateObject())
                {
                    // '@' prefixed names are JSON-LD keywords (@vocab / @base / @import / @type / ...).
                    // They are not prefix bindings the IRI-convention rule should accept; every other
                    // property name IS a binding, regardless of whether the value is a string or an
                    // expanded object form.
                    if (prop.Name.StartsWith('@'))
                        continue;
                    sink.Add(prop.Name);
                }
                break;

            case JsonValueKind.Array:
                foreach (JsonElement item in ctx.EnumerateArray())
                    CollectPrefixesFrom(item, sink);
                break;

            // Strings (library references) and scalars are not prefix bindings; tolerate them by doing
            // nothing.
        }
    }

    /// <summary>
    /// Per ADR-020 decision 5 / O-A4: every <c>@id</c> in the <c>@graph</c> must use either
    /// <c>urn:atlas:ontology:{domain}:{LocalName}</c> or a CURIE whose prefix is declared either
    /// well-known or in the pack's <c>@context</c>.
    ///
    /// Note: framework vocabulary identifiers under <c>urn:atlas:vocab:</c> are not pack-owned URIs and
    /// are accepted as well.
    /// </summary>
    private static void ValidateOAFour_UriConvention(JsonDocument doc, HashSet<string> declaredPrefixes, string filePath, List<ValidationViolation> violations)
    {
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        if (!root.TryGetProperty("@graph", out JsonElement graph)) return;
        if (graph.ValueKind != JsonValueKind.Array) return;

        int index = 0;
        foreach (JsonElement entry in graph.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("@id", out JsonElement idEl))
            {
                if (idEl.ValueKind == JsonValueKind.String)
                {
                    string id = idEl.GetString() ?? string.Empty;
                    if (!IsAcceptableUri(id, declaredPrefixes))
                    {
                        violations.Add(new ValidationViolation(
                            "O-A4",
                            ValidationSeverity.Error,
                            FilePath: filePath,
                            JsonPointer: $"/@graph/{index}/@id",
                            Message:
                            $"URI '{id}' does not follow the Atlas convention. " +
                            $"Expected 'urn:atlas:ontology:{{domain}}:{{LocalName}}' " +
                            $"or a CURIE whose prefix is declared in '@context'.", InstanceId: null));
                    }
                }
            }
            index++;
        }
    }

    private static bool IsAcceptableUri(string id, HashSet<string> declaredPrefixes)
    {
        // An empty or absent id is accepted here because O-A3 already reports a missing '@id'.
        // Rejecting it would emit a second violation for the same entry.
        if (string.IsNullOrEmpty(id))
            return true;

        if (id.StartsWith("urn:atlas:ontology:", StringComparison.Ordinal))
            return true;

        // Framework vocab lives under urn:atlas:vocab: — not the pack URN convention, but tolerated.
        if (id.StartsWith("urn:atlas:vocab:", StringComparison.Ordinal))
            return true;

        // Otherwise require a CURIE: <prefix>:<localname>
        int colon = id.IndexOf(':');
        // A colon at position 0 (":Foo") counts as a missing prefix, the same as having no colon
        // at all.
        if (colon <= 0)
            return false; // no scheme, no CURIE, no urn — violation

        string prefix = id[..colon];
        // A prefix containing '/' or '#' cannot be a CURIE prefix — refuse those early.
        if (prefix.Contains('/') || prefix.Contains('#'))
            return false;
        // 'http' / 'https' are URI schemes, not CURIE prefixes — the declared-prefix check (which
        // only contains the well-known set + pack-declared bindings) will reject those naturally,
        // since 'http' is not declared.
        return declaredPrefixes.Contains(prefix);
    }

    /// <summary>
    /// Per ADR-020 decision 5 / O-A5: every <c>@id</c> declared in the document must be unique.
    /// </summary>
    private static void ValidateOAFive_NoDuplicateIds(JsonDocument doc, string filePath, List<ValidationViolation> violations)
    {
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        if (!root.TryGetProperty("@graph", out JsonElement graph)) return;
        if (graph.ValueKind != JsonValueKind.Array) return;

        // First-occurrence index per id. We track the first occurrence position so the violation
        // message can point at it.
        Dictionary<string, int> firstSeen = new(StringComparer.Ordinal);

        int index = 0;
        foreach (JsonElement entry in graph.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("@id", out JsonElement idEl))
            {
                if (idEl.ValueKind == JsonValueKind.String)
                {
                    string? id = idEl.GetString();
                    if (string.IsNullOrEmpty(id))
                    {
                        // Empty ids are skipped so they are not reported as duplicates of each
                        // other; O-A3 already flags them.
                        index++;
                        continue;
                    }
                    // Each later repeat is reported against the first occurrence. Three copies
                    // give two violations, both naming the first index.
                    if (firstSeen.TryGetValue(id, out int firstIndex))
                    {
                        violations.Add(new ValidationViolation(
                            "O-A5",
                            ValidationSeverity.Error,
                            FilePath: filePath,
                            JsonPointer: $"/@graph/{index}/@id",
                            Message: $"Duplicate '@id' '{id}' — first defined at /@graph/{firstIndex}/@id.", InstanceId: null));
                    }
                    else
                    {
                        firstSeen[id] = index;
                    }
                }
            }
            // The index advances for every array item, including non-objects and entries without
            // @id, so pointers always match the true array position.
            index++;
        }
    }

    /// <summary>
    /// Per ADR-020 decision 5 / O-A6: every <c>owl:DatatypeProperty</c> or <c>owl:ObjectProperty</c>
    /// must carry a non-empty <c>rdfs:range</c>.</summary>
    /// <remarks>
    /// An <c>owl:ObjectProperty</c> whose entry declares a non-empty <c>owl:inverseOf</c> is an
    /// auto-mirrored inverse and is treated as having an effective <c>rdfs:range</c>, so a missing
    /// <c>rdfs:range</c> is not flagged for it. Every other property trips the violation when its
    /// range is absent.
    /// </remarks>
    private static void ValidateOASix_PropertiesHaveDomainAndRange(JsonDocument doc, string filePath, List<ValidationViolation> violations)
    {
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        if (!root.TryGetProperty("@graph", out JsonElement graph)) return;
        if (graph.ValueKind != JsonValueKind.Array) return;

        int index = 0;
        foreach (JsonElement entry in graph.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                index++;
                continue;
            }

            string? typeStr = ReadEntryTypeString(entry);
            if (typeStr != "owl:DatatypeProperty"
                && typeStr != "owl:ObjectProperty")
            {
                index++;
                continue;
            }

            string? id = entry.TryGetProperty("@id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString()
                : null;

            string basePointer = $"/@graph/{index}";

            // An owl:ObjectProperty that self-declares an inverse is auto-mirrored, so its missing
            // authored rdfs:range is intentional rather than malformed.
            bool isAutoMirroredInverse = typeStr == "owl:ObjectProperty"
                                         && HasNonEmptyProperty(entry, "owl:inverseOf");

            if (!isAutoMirroredInverse && !HasNonEmptyProperty(entry, "rdfs:range"))
            {
                string idLabel = id ?? "(no @id)";
                violations.Add(new ValidationViolation(
                    "O-A6",
                    ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: basePointer + "/rdfs:range",
                    Message: $"Property '{idLabel}' is missing 'rdfs:range'. owl:DatatypeProperty ranges should be an XSD type (or rdfs:Datatype with owl:unionOf); owl:ObjectProperty ranges should be a class URI.", InstanceId: null));
            }

            index++;
        }
    }

    /// <summary>
    /// O-A12: an <c>owl:DatatypeProperty</c> or <c>owl:ObjectProperty</c> must not declare
    /// <c>rdfs:domain</c> — the retired property-owns-attachment shape. Attachment lives on the entity
    /// type as an <c>owl:Restriction</c>. Framework vocabulary entries
    /// (<see cref="IsAtlasFrameworkVocab"/>) and traversal properties (<see cref="IsTraversalProperty"/>)
    /// are exempt.
    /// </summary>
    private static void ValidateOATwelve_NoLegacyDomainOnProperty(JsonDocument doc, string filePath, List<ValidationViolation> violations)
    {
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        if (!root.TryGetProperty("@graph", out JsonElement graph)) return;
        if (graph.ValueKind != JsonValueKind.Array) return;

        int index = 0;
        foreach (JsonElement entry in graph.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                index++;
                continue;
            }

            string? typeStr = ReadEntryTypeString(entry);
            if (typeStr != "owl:DatatypeProperty"
                && typeStr != "owl:ObjectProperty")
            {
                index++;
                continue;
            }

            // A missing rdfs:domain is the expected shape — this rule fires only on its presence.
            if (!HasNonEmptyProperty(entry, "rdfs:domain"))
            {
                index++;
                continue;
            }

            string? id = entry.TryGetProperty("@id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString()
                : null;

            // Framework vocabulary properties are exempt.
            if (IsAtlasFrameworkVocab(id))
            {
                index++;
                continue;
            }

            // Traversal properties are exempt.
            if (IsTraversalProperty(id))
            {
                index++;
                continue;
            }

            violations.Add(new ValidationViolation(
                "O-A12",
                ValidationSeverity.Error,
                FilePath: filePath,
                JsonPointer: $"/@graph/{index}/rdfs:domain",
                Message:
                $"Property '{id ?? "(no @id)"}' declares 'rdfs:domain' — the retired property-owns-attachment shape. " +
                $"Property↔type attachment now lives on the entity TYPE as an owl:Restriction (attach the " +
                $"property from the type); rdfs:domain on a property definition is no longer read. Remove it and " +
                $"attach the property to the entity type(s) that use it.", InstanceId: null));

            index++;
        }
    }

    /// <summary>
    /// True for an <c>@id</c> that names a framework-vocabulary entry: one under
    /// <c>urn:atlas:vocab:</c> or spelled with the <c>atlas:</c> CURIE prefix.
    /// </summary>
    private static bool IsAtlasFrameworkVocab(string? id)
    {
        if (string.IsNullOrEmpty(id)) return false;

        // The "atlas:" CURIE spelling and the urn:atlas:vocab: URN are both treated as framework
        // vocabulary.
        return id.StartsWith("urn:atlas:vocab:", StringComparison.Ordinal)
            || id.StartsWith("atlas:", StringComparison.Ordinal);
    }

    /// <summary>
    /// True for a traversal property URI — one whose <c>@id</c> ends in <c>/traversal</c>. Such a
    /// property may omit <c>rdfs:domain</c> and may carry an <c>owl:unionOf</c> class-union range; see
    /// <see cref="ValidateOATwelve_NoLegacyDomainOnProperty"/> and
    /// <see cref="ValidateOANine_RangeKindDispatch"/>.
    /// </summary>
    private static bool IsTraversalProperty(string? id)
    {
        if (string.IsNullOrEmpty(id)) return false;

        // The suffix match is ordinal and needs the slash, so an id like "fooTraversal" or
        // "foo/Traversal" is not a traversal property.
        return id.EndsWith("/traversal", StringComparison.Ordinal);
    }

    /// <summary>
    /// Per ADR-020 decision 5 / O-A7: every <c>owl:Class</c> declaration must carry
    /// non-empty <c>rdfs:subClassOf</c>. <c>atlas:NodeBase</c> is the parent to use for top-level
    /// domain classes; the rule requires the declaration be explicit.
    /// </summary>
    private static void ValidateOASeven_ClassesHaveSubClassOf(JsonDocument doc, string filePath, List<ValidationViolation> violations)
    {
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        if (!root.TryGetProperty("@graph", out JsonElement graph)) return;
        if (graph.ValueKind != JsonValueKind.Array) return;

        int index = 0;
        foreach (JsonElement entry in graph.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                index++;
                continue;
            }

            string? typeStr = ReadEntryTypeString(entry);
            if (typeStr != "owl:Class")
            {
                index++;
                continue;
            }

            bool hasSubClassOf = HasNonEmptyProperty(entry, "rdfs:subClassOf");
            if (!hasSubClassOf)
            {
                string? id = entry.TryGetProperty("@id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String
                    ? idEl.GetString()
                    : null;
                string idLabel = id ?? "(no @id)";
                violations.Add(new ValidationViolation(
                    "O-A7",
                    ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: $"/@graph/{index}/rdfs:subClassOf",
                    Message: $"Class '{idLabel}' is missing 'rdfs:subClassOf'. Every owl:Class must declare a parent (use 'atlas:NodeBase' for top-level domain classes).", InstanceId: null));
            }

            index++;
        }
    }

    /// <summary>
    /// Per ADR-020 decision 5 / O-A8: every relationship class — identified by a
    /// <c>rdfs:subClassOf</c> entry referencing <c>atlas:RelationshipBase</c> or
    /// <c>atlas:ContainsBase</c> — must carry both <c>atlas:Source</c> and <c>atlas:Target</c>
    /// <c>owl:Restriction</c> blocks in its <c>rdfs:subClassOf</c> array, each with a non-empty
    /// <c>owl:allValuesFrom</c>. Missing or empty restrictions are violations.
    /// </summary>
    private static void ValidateOAEight_RelationshipRestrictions(JsonDocument doc, string filePath, List<ValidationViolation> violations)
    {
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        if (!root.TryGetProperty("@graph", out JsonElement graph)) return;
        if (graph.ValueKind != JsonValueKind.Array) return;

        int index = 0;
        foreach (JsonElement entry in graph.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                index++;
                continue;
            }
            string? typeStr = ReadEntryTypeString(entry);
            if (typeStr != "owl:Class")
            {
                index++;
                continue;
            }

            JsonElement superArr;
            // A class whose rdfs:subClassOf is a single object rather than an array is never
            // treated as a relationship class, even when it points at a relationship base.
            if (!entry.TryGetProperty("rdfs:subClassOf", out superArr))
            {
                index++;
                continue;
            }
            if (superArr.ValueKind != JsonValueKind.Array)
            {
                index++;
                continue;
            }

            // Only {"@id": ...} objects are matched as base references; a bare-string parent like
            // "atlas:RelationshipBase" in the array does not mark the class as a relationship.
            bool isRelationship = superArr.EnumerateArray().Any(IsRelationshipBaseRef);
            if (!isRelationship)
            {
                index++;
                continue;
            }

            string? id = entry.TryGetProperty("@id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString()
                : null;
            string idLabel = id ?? "(no @id)";

            // Walk the rdfs:subClassOf array looking for owl:Restriction entries on atlas:Source /
            // atlas:Target. Capture either the missing-restriction (no Restriction on that property
            // at all) or the missing-allValuesFrom (Restriction present but no/empty allValuesFrom)
            // diagnostics.
            bool sourceRestrictionPresent = false;
            bool targetRestrictionPresent = false;
            string? missingOnSourceAllValuesFrom = null;
            string? missingOnTargetAllValuesFrom = null;
            foreach (JsonElement item in superArr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                string? itemType = ReadEntryTypeString(item);
                if (itemType != "owl:Restriction")
                    continue;
                // The restricted property may be a bare string or an @id reference. It must match
                // the "atlas:Source" or "atlas:Target" CURIE exactly; expanded IRIs are ignored.
                string? onProp = ReadIdValue(item, "owl:onProperty");
                if (string.IsNullOrEmpty(onProp))
                    continue;
                if (onProp == "atlas:Source")
                {
                    // Several restrictions on the same property are tolerated. Presence is
                    // satisfied by any of them, but any one lacking owl:allValuesFrom still
                    // produces the missing-allValuesFrom diagnostic.
                    sourceRestrictionPresent = true;
                    if (!HasNonEmptyProperty(item, "owl:allValuesFrom"))
                        missingOnSourceAllValuesFrom = "atlas:Source";
                }
                else if (onProp == "atlas:Target")
                {
                    targetRestrictionPresent = true;
                    if (!HasNonEmptyProperty(item, "owl:allValuesFrom"))
                        missingOnTargetAllValuesFrom = "atlas:Target";
                }
            }

            string basePointer = $"/@graph/{index}/rdfs:subClassOf";
            // The checks are independent, so a class missing both restrictions yields two O-A8
            // violations, all pointing at the subClassOf array rather than a specific item.
            if (!sourceRestrictionPresent)
            {
                violations.Add(new ValidationViolation(
                    "O-A8",
                    ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: basePointer,
                    Message: $"Relationship class '{idLabel}' is missing the 'atlas:Source' owl:Restriction block (with owl:onProperty=atlas:Source and owl:allValuesFrom).", InstanceId: null));
            }
            if (!targetRestrictionPresent)
            {
                violations.Add(new ValidationViolation(
                    "O-A8",
                    ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: basePointer,
                    Message: $"Relationship class '{idLabel}' is missing the 'atlas:Target' owl:Restriction block (with owl:onProperty=atlas:Target and owl:allValuesFrom).", InstanceId: null));
            }
            if (missingOnSourceAllValuesFrom != null)
            {
                violations.Add(new ValidationViolation(
                    "O-A8",
                    ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: basePointer,
                    Message: $"Relationship class '{idLabel}' restriction for 'atlas:Source' is missing 'owl:allValuesFrom'.", InstanceId: null));
            }
            if (missingOnTargetAllValuesFrom != null)
            {
                violations.Add(new ValidationViolation(
                    "O-A8",
                    ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: basePointer,
                    Message: $"Relationship class '{idLabel}' restriction for 'atlas:Target' is missing 'owl:allValuesFrom'.", InstanceId: null));
            }

            index++;
        }
    }

    /// <summary>
    /// Per ADR-020 decision 5 / O-A9: the property's <c>rdfs:range</c> must shape-match its declared
    /// <c>@type</c>:
    /// <list type="bullet">
    /// <item><description><b>owl:DatatypeProperty</b>: <c>rdfs:range</c> must be either an XSD type URI
    /// (<c>@id</c> starts with <c>xsd:</c>) or an <c>rdfs:Datatype</c> node carrying an
    /// <c>owl:unionOf</c> list of XSD type URIs.</description></item>
    /// <item><description><b>owl:ObjectProperty</b>: <c>rdfs:range</c> must be either a class URI or an
    /// inline <c>owl:Class</c> node carrying an <c>owl:intersectionOf</c>.</description></item>
    /// </list>
    /// </summary>
    private static void ValidateOANine_RangeKindDispatch(JsonDocument doc, string filePath, List<ValidationViolation> violations)
    {
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        if (!root.TryGetProperty("@graph", out JsonElement graph)) return;
        if (graph.ValueKind != JsonValueKind.Array) return;

        int index = 0;
        foreach (JsonElement entry in graph.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                index++;
                continue;
            }
            string? typeStr = ReadEntryTypeString(entry);
            if (typeStr != "owl:DatatypeProperty"
                && typeStr != "owl:ObjectProperty")
            {
                index++;
                continue;
            }

            // A missing rdfs:range is O-A6's concern and is skipped here, so a property without a
            // range never gets both diagnostics.
            if (!entry.TryGetProperty("rdfs:range", out JsonElement range))
            {
                index++;
                continue;
            }

            string? id = entry.TryGetProperty("@id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString()
                : null;
            string idLabel = id ?? "(no @id)";

            if (typeStr == "owl:DatatypeProperty")
            {
                // A range given as an array, or as an object without @id and without the
                // datatype-union shape, fails both tests and is reported.
                if (!IsXsdRange(range) && !IsRdfsDatatypeUnionOfXsd(range))
                {
                    violations.Add(new ValidationViolation(
                        "O-A9",
                        ValidationSeverity.Error,
                        FilePath: filePath,
                        JsonPointer: $"/@graph/{index}/rdfs:range",
                        Message: $"Property '{idLabel}' is an owl:DatatypeProperty whose rdfs:range must be an XSD type (e.g. xsd:string, xsd:double) or an rdfs:Datatype with owl:unionOf of XSD types. Got '{DescribeRange(range)}'.", InstanceId: null));
                }
            }
            else // owl:ObjectProperty
            {
                // Traversal properties are the one sanctioned ObjectProperty whose range may be an
                // `owl:unionOf` class union. Admit it ONLY for those names; any other union-shaped
                // ObjectProperty range still trips the dispatch.
                bool isTraversal = IsTraversalProperty(id) && IsClassUnionRange(range);
                if (!IsClassUriRange(range) && !IsClassIntersectionRange(range) && !isTraversal)
                {
                    violations.Add(new ValidationViolation(
                        "O-A9",
                        ValidationSeverity.Error,
                        FilePath: filePath,
                        JsonPointer: $"/@graph/{index}/rdfs:range",
                        Message: $"Property '{idLabel}' is an owl:ObjectProperty whose rdfs:range must be a class URI or an inline owl:Class with owl:intersectionOf. Got '{DescribeRange(range)}'.", InstanceId: null));
                }
            }

            index++;
        }
    }

    /// <summary>
    /// Per ADR-020 decision 5 / O-A11: any <c>owl:unionOf</c> value-type union node (an
    /// <c>rdfs:Datatype</c> carrying an <c>owl:unionOf</c> of XSD types) must name at least TWO distinct
    /// types. This rule ensures that an apparent union is a genuine choice rather than a single type
    /// stated twice.
    /// </summary>
    private static void ValidateOAEleven_UnionHasTwoDistinctMembers(JsonDocument doc, string filePath, List<ValidationViolation> violations)
    {
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        if (!root.TryGetProperty("@graph", out JsonElement graph)) return;
        if (graph.ValueKind != JsonValueKind.Array) return;

        int index = 0;
        foreach (JsonElement entry in graph.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                index++;
                continue;
            }

            // Only entries carrying an rdfs:range are in play.
            if (!entry.TryGetProperty("rdfs:range", out JsonElement range))
            {
                index++;
                continue;
            }

            // Only an rdfs:Datatype node with an owl:unionOf of XSD types is checked here; other range
            // shapes are O-A9's concern.
            if (!IsRdfsDatatypeUnionOfXsd(range))
            {
                index++;
                continue;
            }

            string? id = entry.TryGetProperty("@id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString()
                : null;
            string idLabel = id ?? "(no @id)";

            // The union's members, as @id strings.
            List<string> memberIds = ReadUnionMemberIds(range);

            // Count distinct NON-EMPTY member identities. A distinct count of < 2 means the union does
            // not name two distinct types.
            int distinctCount = memberIds
                .Where(m => !string.IsNullOrEmpty(m))
                .Distinct(StringComparer.Ordinal)
                .Count();

            if (distinctCount < 2)
            {
                violations.Add(new ValidationViolation(
                    "O-A11",
                    ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: $"/@graph/{index}/rdfs:range",
                    Message:
                        $"Property '{idLabel}' declares an owl:unionOf value-type union with fewer than two distinct XSD members. "
                        + "A union must offer a genuine choice (>=2 distinct xsd: types); a single-member union should be a plain single-URI rdfs:range instead.", InstanceId: null));
            }

            index++;
        }
    }

    /// <summary>
    /// The <c>owl:unionOf</c> member identities for a union-carrying <c>rdfs:range</c>. Accepts both
    /// an <c>@list</c> envelope and a bare array. Each member is reduced to its identity string — a
    /// member object's <c>@id</c>, or a bare string member. Returns empty when no union is declared.
    /// </summary>
    private static List<string> ReadUnionMemberIds(JsonElement range)
    {
        List<string> ids = new();
        if (range.ValueKind != JsonValueKind.Object)
            return ids;
        if (!range.TryGetProperty("owl:unionOf", out JsonElement unionOf))
            return ids;

        JsonElement memberList;
        if (unionOf.ValueKind == JsonValueKind.Object
            && unionOf.TryGetProperty("@list", out JsonElement inner))
        {
            memberList = inner;
        }
        else if (unionOf.ValueKind == JsonValueKind.Array)
        {
            memberList = unionOf;
        }
        else
        {
            return ids;
        }

        if (memberList.ValueKind != JsonValueKind.Array)
            return ids;

        foreach (JsonElement member in memberList.EnumerateArray())
        {
            // A bare string member is used as-is; an object member contributes its string @id.
            // Members of any other shape are dropped, which lowers the distinct count.
            string? norm = member.ValueKind == JsonValueKind.String ? member.GetString() : null;
            if (norm == null && member.ValueKind == JsonValueKind.Object
                && member.TryGetProperty("@id", out JsonElement memberIdEl)
                && memberIdEl.ValueKind == JsonValueKind.String)
            {
                norm = memberIdEl.GetString();
            }
            if (!string.IsNullOrEmpty(norm))
                ids.Add(norm);
        }

        return ids;
    }

    private static bool IsXsdRange(JsonElement range)
    {
        // ReadIdValue here reads the "@id" key of the range object itself, so {"@id":"xsd:string"}
        // yields "xsd:string". The following branches cover a bare string range.
        string? idValue = range.ValueKind == JsonValueKind.Object ? ReadIdValue(range, "@id") : null;
        if (idValue is null && range.ValueKind == JsonValueKind.String)
            idValue = range.GetString();

        // Tolerate both a bare string and an @id reference object.
        if (idValue is null && range.ValueKind == JsonValueKind.Object
            && range.TryGetProperty("@id", out JsonElement bare) && bare.ValueKind == JsonValueKind.String)
        {
            idValue = bare.GetString();
        }

        // The prefix test is ordinal and only the "xsd:" CURIE spelling counts; an expanded XML
        // Schema namespace IRI is not recognised as an XSD range.
        return !string.IsNullOrEmpty(idValue) && idValue.StartsWith("xsd:", StringComparison.Ordinal);
    }

    private static bool IsRdfsDatatypeUnionOfXsd(JsonElement range)
    {
        if (range.ValueKind != JsonValueKind.Object)
            return false;

        string? typeStr = ReadEntryTypeString(range);
        if (typeStr != "rdfs:Datatype")
            return false;

        if (!range.TryGetProperty("owl:unionOf", out JsonElement unionOf))
            return false;

        // Either a bare array of member refs or the {"@list": [...]} envelope; every member must be
        // in the xsd namespace.
        JsonElement memberList;
        if (unionOf.ValueKind == JsonValueKind.Object
            && unionOf.TryGetProperty("@list", out JsonElement inner))
        {
            memberList = inner;
        }
        else if (unionOf.ValueKind == JsonValueKind.Array)
        {
            memberList = unionOf;
        }
        else
        {
            return false;
        }

        // An empty member list is rejected, so "owl:unionOf": [] is not a valid datatype union.
        // Every member must resolve to an xsd: id; one non-xsd member rejects the whole union.
        if (memberList.ValueKind != JsonValueKind.Array || memberList.GetArrayLength() == 0)
            return false;

        foreach (JsonElement member in memberList.EnumerateArray())
        {
            if (!IsXsdRange(member))
                return false;
        }

        return true;
    }

    private static bool IsClassUriRange(JsonElement range)
    {
        // A class URI is either an @id reference object or a bare string URI. Anything xsd'd is not
        // a class URI. This is a structural check, not a resolution check.
        string? uri = range.ValueKind == JsonValueKind.String
            ? range.GetString()
            : null;
        if (uri is null && range.ValueKind == JsonValueKind.Object
            && range.TryGetProperty("@id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String)
        {
            uri = idEl.GetString();
        }

        if (string.IsNullOrEmpty(uri)) return false;
        // Only the "xsd:" CURIE is excluded. Any other non-empty string, including an unresolvable
        // or unprefixed one, passes, because no resolution against the graph is done.
        if (uri.StartsWith("xsd:", StringComparison.Ordinal)) return false;

        return true;
    }

    private static bool IsClassIntersectionRange(JsonElement range)
    {
        if (range.ValueKind != JsonValueKind.Object) return false;
        string? typeStr = ReadEntryTypeString(range);
        if (typeStr != "owl:Class") return false;
        if (!range.TryGetProperty("owl:intersectionOf", out JsonElement arr)) return false;

        // Bare array OR the {"@list": [...]} envelope.
        JsonElement list;
        if (arr.ValueKind == JsonValueKind.Object
            && arr.TryGetProperty("@list", out JsonElement inner))
        {
            list = inner;
        }
        else if (arr.ValueKind == JsonValueKind.Array)
        {
            list = arr;
        }
        else
        {
            return false;
        }

        // An empty intersection list is rejected, just as an empty union list is.
        if (list.ValueKind != JsonValueKind.Array || list.GetArrayLength() == 0) return false;

        // One class-URI member is enough for the intersection to be accepted; other members such
        // as restriction nodes are not inspected.
        foreach (JsonElement element in list.EnumerateArray())
        {
            if (IsClassUriRange(element)) return true;
        }
        return false;
    }

    /// <summary>
    /// Structural check that an <c>rdfs:range</c> is a union of class URIs: an
    /// <c>{"@type":"owl:Class","owl:unionOf":…}</c> node (the <c>@type</c> may be omitted) whose every
    /// member is a class URI. Used only for the traversal properties, the sanctioned exception to the
    /// ObjectProperty classURI-or-intersection dispatch (see <see cref="ValidateOANine_RangeKindDispatch"/>).
    /// </summary>
    private static bool IsClassUnionRange(JsonElement range)
    {
        if (range.ValueKind != JsonValueKind.Object)
            return false;

        string? typeStr = ReadEntryTypeString(range);
        // A missing @type is accepted, but any other explicit type, including "rdfs:Datatype", is
        // rejected. A datatype union therefore never passes as a class union.
        if (!string.IsNullOrEmpty(typeStr) && typeStr != "owl:Class")
            return false;

        if (!range.TryGetProperty("owl:unionOf", out JsonElement unionOf))
            return false;

        // The @list envelope or a bare array; any other shape is no recognisable union list.
        JsonElement memberList;
        if (unionOf.ValueKind == JsonValueKind.Object
            && unionOf.TryGetProperty("@list", out JsonElement inner))
        {
            memberList = inner;
        }
        else if (unionOf.ValueKind == JsonValueKind.Array)
        {
            memberList = unionOf;
        }
        else
        {
            return false;
        }

        if (memberList.ValueKind != JsonValueKind.Array || memberList.GetArrayLength() == 0)
            return false;

        foreach (JsonElement member in memberList.EnumerateArray())
        {
            // Every member must be a non-xsd class URI. A single "xsd:" member or an inline node
            // without a string @id rejects the whole union.
            if (!IsClassUriRange(member))
                return false;
        }

        return true;
    }

    private static string DescribeRange(JsonElement range)
    {
        string? idValue = range.ValueKind == JsonValueKind.String
            ? range.GetString()
            : null;
        if (idValue is null && range.ValueKind == JsonValueKind.Object
            && range.TryGetProperty("@id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String)
        {
            idValue = idEl.GetString();
        }
        if (idValue is not null) return idValue;

        // When the range has no string @id, the message falls back to the @type and then to the
        // JSON kind, such as "Array", so the diagnostic is never empty.
        string? typeStr = ReadEntryTypeString(range);
        if (!string.IsNullOrEmpty(typeStr)) return typeStr;

        return range.ValueKind.ToString();
    }

    /// <summary>
    /// Per ADR-020 decision 5 / O-A10: every <c>@context</c> library reference (a string in the
    /// <c>@context</c> that is not an <c>http://</c>, <c>https://</c> or <c>urn:</c> URI) is treated as
    /// a relative file path and must resolve to a file on disk relative to the entry-point file's
    /// directory.
    /// </summary>
    private static void ValidateOATen_LibraryRefsResolve(JsonDocument doc, string entryPoint, string filePath, List<ValidationViolation> violations)
    {
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        if (!root.TryGetProperty("@context", out JsonElement ctx)) return;

        string entryDir = Path.GetDirectoryName(entryPoint) ?? string.Empty;
        // An entry-point path with no directory part (a bare file name) skips O-A10 entirely
        // rather than resolving against the process working directory.
        if (string.IsNullOrEmpty(entryDir)) return;

        CheckContextLibraryRefs(ctx, entryDir, filePath, "/@context", violations);
    }

    private static void CheckContextLibraryRefs(JsonElement ctx, string fromDir, string filePath, string pointer, List<ValidationViolation> violations)
    {
        switch (ctx.ValueKind)
        {
            case JsonValueKind.Array:
                int index = 0;
                foreach (JsonElement item in ctx.EnumerateArray())
                {
                    // The pointer carries the array position, so the second context item is
                    // reported at "/@context/1".
                    CheckContextLibraryRefs(item, fromDir, filePath, $"{pointer}/{index}", violations);
                    index++;
                }
                break;

            case JsonValueKind.String:
            {
                string? refStr = ctx.GetString();
                if (string.IsNullOrEmpty(refStr))
                    return;

                // 'urn:', 'http://' and 'https://' references are not library paths; skip them. Any
                // other string is a library reference and must resolve to a file on disk.
                if (!IsLocalFileReference(refStr))
                    return;

                // The reference is resolved against the entry-point directory and normalised.
                // "../shared/ctx.jsonld" can therefore resolve outside that directory, and the
                // violation message shows the normalised absolute path.
                string candidate = Path.GetFullPath(Path.Combine(fromDir, refStr));
                if (!File.Exists(candidate))
                {
                    violations.Add(new ValidationViolation(
                        "O-A10",
                        ValidationSeverity.Error,
                        FilePath: filePath,
                        JsonPointer: pointer,
                        Message: $"@context library reference '{refStr}' does not resolve " +
                                 $"to a file on disk (looked at '{candidate}').", InstanceId: null));
                }
                // Objects, numbers and nested non-array values fall through without a diagnostic,
                // so an inline context object is never treated as a library reference.
                break;
            }

            // Objects / scalars in @context are not library references; tolerate but do nothing.
        }
    }

    private static bool IsLocalFileReference(string reference)
    {
        if (reference.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return false;
        if (reference.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        if (reference.StartsWith("urn:", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    private static bool IsRelationshipBaseRef(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return false;
        if (!item.TryGetProperty("@id", out JsonElement idEl)) return false;
        if (idEl.ValueKind != JsonValueKind.String) return false;
        string? id = idEl.GetString();
        return id == "atlas:RelationshipBase" || id == "atlas:ContainsBase";
    }

    /// <summary>
    /// Reads a JSON-LD property whose value is either a bare string or a <c>{"@id": "..."}</c>
    /// reference. Returns the string or the reference's @id, or null when the property is absent or
    /// has any other shape.
    /// </summary>
    private static string? ReadIdValue(JsonElement entry, string name)
    {
        if (!entry.TryGetProperty(name, out JsonElement val)) return null;
        if (val.ValueKind == JsonValueKind.String)
        {
            // A bare string is taken as the reference itself.
            return val.GetString();
        }
        if (val.ValueKind == JsonValueKind.Object
            && val.TryGetProperty("@id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String)
        {
            return idEl.GetString();
        }
        return null;
    }

    /// <summary>
    /// Reads the @type of a graph entry — single-string form or first item of an array form.
    /// </summary>
    private static string? ReadEntryTypeString(JsonElement entry)
    {
        if (!entry.TryGetProperty("@type", out JsonElement typeEl)) return null;
        // Only the first string of an array @type is used. ["owl:Class","x"] classifies as a
        // class, but ["x","owl:Class"] is ignored by every type-dispatched rule.
        return typeEl.ValueKind switch
        {
            JsonValueKind.String => typeEl.GetString(),
            JsonValueKind.Array => FirstStringIn(typeEl),
            _ => null,
        };
    }

    /// <summary>
    /// Collect the identifiers the file's graph entries name through <c>fno:predicate</c>, whether
    /// given as bare strings, <c>@id</c> references or arrays of either.
    /// </summary>
    private static HashSet<string> CollectFnoPredicateUris(JsonElement root)
    {
        HashSet<string> predicates = new(StringComparer.Ordinal);
        if (root.ValueKind != JsonValueKind.Object) return predicates;
        if (!root.TryGetProperty("@graph", out JsonElement graph)) return predicates;
        if (graph.ValueKind != JsonValueKind.Array) return predicates;

        foreach (JsonElement entry in graph.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object) continue;
            if (!entry.TryGetProperty("fno:predicate", out JsonElement pred)) continue;
            CollectIdValues(pred, predicates);
        }
        return predicates;
    }

    private static void CollectIdValues(JsonElement value, HashSet<string> sink)
    {
        // Numbers, booleans and nulls add nothing; nested arrays are flattened through recursion.
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                string? uri = value.GetString();
                if (!string.IsNullOrEmpty(uri)) sink.Add(uri);
                break;

            case JsonValueKind.Object:
                if (value.TryGetProperty("@id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String)
                {
                    string? id = idEl.GetString();
                    if (!string.IsNullOrEmpty(id)) sink.Add(id);
                }
                break;

            case JsonValueKind.Array:
                foreach (JsonElement item in value.EnumerateArray())
                    CollectIdValues(item, sink);
                break;
        }
    }

    /// <summary>
    /// Returns true when the entry has the property set with a meaningful value — non-null,
    /// non-empty array, non-blank string, or non-empty object.
    /// </summary>
    private static bool HasNonEmptyProperty(JsonElement entry, string name)
    {
        if (!entry.TryGetProperty(name, out JsonElement v)) return false;
        // Numbers and booleans count as present, so "rdfs:range": 0 satisfies O-A6 and is then
        // judged by O-A9's shape checks.
        return v.ValueKind switch
        {
            JsonValueKind.Null => false,
            JsonValueKind.Array => v.GetArrayLength() > 0,
            // A literal that is whitespace-only is not meaningful.
            JsonValueKind.String => !string.IsNullOrWhiteSpace(v.GetString()),
            JsonValueKind.Object => v.EnumerateObject().Any(),
            _ => true,
        };
    }

    /// <summary>
    /// <c>atlas:inverseName</c> becomes the local name of an IRI. Every value must be a well-formed
    /// identifier — non-empty, no whitespace, no <c>:</c> (UrnHelper.ExtractLocalName splits a URN on
    /// its LAST colon), no <c>/</c>, and only allowed local-name characters. Both spellings of the key
    /// are checked on each graph entry.
    /// </summary>
    private static void ValidateOAEighteen_InverseNameWellFormed(JsonDocument doc, string filePath, List<ValidationViolation> violations)
    {
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        if (!root.TryGetProperty("@graph", out JsonElement graph)) return;
        if (graph.ValueKind != JsonValueKind.Array) return;

        int index = 0;
        foreach (JsonElement entry in graph.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                index++;
                continue;
            }

            (string? form, string? value) = ReadInverseNameLiteral(entry);
            if (form is null)
            {
                index++;
                continue;
            }

            string idLabel = entry.TryGetProperty("@id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString() ?? "(no @id)"
                : "(no @id)";
            string pointer = $"/@graph/{index}/{form}";

            // A non-string value, or an object without a string "@value", reaches here as null and
            // is reported as empty rather than skipped. The key being present is what puts the
            // entry in scope.
            if (string.IsNullOrEmpty(value))
            {
                violations.Add(new ValidationViolation(
                    "O-A18",
                    ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: pointer,
                    Message:
                        $"'{idLabel}' declares an empty '{form}'. atlas:inverseName is used verbatim as the local name of " +
                        $"the emitted inverse owl:ObjectProperty's IRI and must be a non-empty value.", InstanceId: null));
                index++;
                continue;
            }

            // This is an else-if chain, so each entry yields at most one O-A18 diagnostic:
            // whitespace, then ':', then '/', then the allowed-set check. A value like "a b:c" is
            // reported only for its whitespace.
            if (ContainsWhitespace(value))
            {
                violations.Add(new ValidationViolation(
                    "O-A18",
                    ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: pointer,
                    Message:
                        $"'{idLabel}' declares '{form}' = '{value}', which contains whitespace. atlas:inverseName becomes " +
                        $"the local name of an IRI (AtlasVocabulary.InversePropertyUri) and whitespace is not a legal, " +
                        $"unescaped URI local-name character.", InstanceId: null));
            }
            else if (value.Contains(':'))
            {
                violations.Add(new ValidationViolation(
                    "O-A18",
                    ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: pointer,
                    Message:
                        $"'{idLabel}' declares '{form}' = '{value}', which contains ':'. UrnHelper.ExtractLocalName splits " +
                        $"a URN on its LAST colon, so a colon inside atlas:inverseName would shift what every reader " +
                        $"considers the local name of the minted inverse-property IRI.", InstanceId: null));
            }
            else if (value.Contains('/'))
            {
                violations.Add(new ValidationViolation(
                    "O-A18",
                    ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: pointer,
                    Message:
                        $"'{idLabel}' declares '{form}' = '{value}', which contains '/'. Atlas reserves a '/' + local-name " +
                        $"segment for the traversal property (ADR 028 decisions 3 and 9); a slash inside atlas:inverseName " +
                        $"could mint an IRI colliding with that scheme or smuggle in extra path segments.", InstanceId: null));
            }
            else if (!LocalNameRule.IsAllowed(value))
            {
                violations.Add(new ValidationViolation(
                    "O-A18",
                    ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: pointer,
                    Message:
                        $"'{idLabel}' declares '{form}' = '{value}', which contains a character outside the allowed set " +
                        $"(letters, digits, '_', '-'). atlas:inverseName is used verbatim as an IRI local name " +
                        $"(UrnHelper.BuildUri performs no sanitisation), so it follows the same rule as every element name.", InstanceId: null));
            }

            index++;
        }
    }

    private static bool ContainsWhitespace(string value)
    {
        // char.IsWhiteSpace covers Unicode spaces such as no-break space, not just ASCII blanks
        // and tabs.
        foreach (char c in value)
        {
            if (char.IsWhiteSpace(c)) return true;
        }
        return false;
    }

    /// <summary>
    /// The entry's authored inverse name, in whichever form it appears: the bare <c>inverseName</c> key
    /// or the <c>atlas:inverseName</c> CURIE spelling. The value may be a string or a
    /// <c>{"@value": "..."}</c> object. Returns (null, null) when the entry carries neither key.
    /// </summary>
    private static (string? form, string? value) ReadInverseNameLiteral(JsonElement entry)
    {
        // The bare key is probed before the CURIE spelling and the first one found is returned.
        // When an entry carries both, only the bare "inverseName" value is checked and the
        // "atlas:inverseName" value is never looked at.
        foreach (string form in new[] { "inverseName", "atlas:inverseName" })
        {
            if (!entry.TryGetProperty(form, out JsonElement v)) continue;

            string? value;
            if (v.ValueKind == JsonValueKind.Object)
            {
                value = v.TryGetProperty("@value", out JsonElement valEl) && valEl.ValueKind == JsonValueKind.String
                    ? valEl.GetString()
                    : null;
            }
            else
            {
                value = v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            }

            // The form returned is the key actually found, so the pointer names the spelling the
            // author used.
            return (form, value);
        }

        return (null, null);
    }

    /// <summary>
    /// Per ADR-020 decision 5 / O-A3: every entry in the <c>@graph</c> must carry <c>@id</c> and
    /// <c>@type</c>.
    /// </summary>
    /// <remarks>
    /// The per-pack domain self-description entry — the entry whose <c>@id</c> is
    /// <c>urn:atlas:ontology:</c> followed by the store's current domain name — gets a dedicated
    /// message when it lacks its <c>@type</c>, since it must be declared as <c>owl:Ontology</c>.
    /// </remarks>
    private void ValidateOAThree_GraphEntries(JsonDocument doc, string filePath, List<ValidationViolation> violations)
    {
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return;
        if (!root.TryGetProperty("@graph", out JsonElement graph)) return;
        if (graph.ValueKind != JsonValueKind.Array) return;

        // The self-description @id is derived once from the store's current domain name.
        string? expectedSelfDescriptionId = !string.IsNullOrEmpty(_ontology.CurrentDomainName)
            ? "urn:atlas:ontology:" + _ontology.CurrentDomainName
            : null;

        int index = 0;
        foreach (JsonElement entry in graph.EnumerateArray())
        {
            string indexStr = $"/@graph/{index}";
            string? id = null;
            string? typeStr = null;
            // A non-object graph entry leaves both id and type null, so it is reported twice, once
            // for '@id' and once for '@type'.
            if (entry.ValueKind == JsonValueKind.Object)
            {
                // A non-string @id, such as a number or object, is treated as missing.
                if (entry.TryGetProperty("@id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String)
                    id = idEl.GetString();
                if (entry.TryGetProperty("@type", out JsonElement typeEl))
                {
                    // The same first-string rule as ReadEntryTypeString applies, so an array @type
                    // with no string item counts as missing.
                    typeStr = typeEl.ValueKind switch
                    {
                        JsonValueKind.String => typeEl.GetString(),
                        JsonValueKind.Array => FirstStringIn(typeEl),
                        _ => null,
                    };
                }
            }

            if (string.IsNullOrEmpty(id))
            {
                violations.Add(new ValidationViolation(
                    "O-A3",
                    ValidationSeverity.Error,
                    FilePath: filePath,
                    JsonPointer: indexStr + "/@id",
                    Message: "Graph entry is missing required '@id'.", InstanceId: null));
            }

            // When the store has no current domain name, no entry is treated as the
            // self-description, and a missing @type gets the generic message.
            bool isSelfDescription = expectedSelfDescriptionId is not null
                && id == expectedSelfDescriptionId;
            if (string.IsNullOrEmpty(typeStr))
            {
                if (isSelfDescription)
                {
                    violations.Add(new ValidationViolation(
                        "O-A3",
                        ValidationSeverity.Error,
                        FilePath: filePath,
                        JsonPointer: indexStr + "/@type",
                        Message: $"Domain self-description entry '{id}' must declare '@type': 'owl:Ontology'.", InstanceId: null));
                }
                else
                {
                    violations.Add(new ValidationViolation(
                        "O-A3",
                        ValidationSeverity.Error,
                        FilePath: filePath,
                        JsonPointer: indexStr + "/@type",
                        Message: id is null
                            ? "Graph entry is missing required '@type'."
                            : $"Graph entry '{id}' is missing required '@type'.", InstanceId: null));
                }
            }

            index++;
        }
    }

    private static string? FirstStringIn(JsonElement array)
    {
        foreach (JsonElement item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
                return item.GetString();
        }
        return null;
    }

    /// <summary>Per ADR-020 decision 5 / O-A2: the file must be a JSON object carrying both <c>@context</c> and <c>@graph</c>.</summary>
    private static void ValidateOATwo_Envelope(JsonDocument doc, string filePath, List<ValidationViolation> violations)
    {
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            violations.Add(new ValidationViolation(
                "O-A2",
                ValidationSeverity.Error,
                FilePath: filePath,
                JsonPointer: null,
                Message: $"Ontology root must be a JSON object containing '@context' and '@graph'; got {root.ValueKind}.", InstanceId: null));
            // A non-object root stops here because the other checks need root properties. The
            // later rules also return early on a non-object root, so only this violation is
            // reported.
            return;
        }

        if (!root.TryGetProperty("@context", out _))
        {
            violations.Add(new ValidationViolation(
                "O-A2",
                ValidationSeverity.Error,
                FilePath: filePath,
                JsonPointer: "/@context",
                Message: "Ontology is missing required '@context' at root.", InstanceId: null));
        }
        // Both envelope members are checked independently, so a root missing both yields two O-A2
        // violations. Presence is all that is tested; an @graph that is not an array is accepted
        // here, and the graph rules then silently skip it.
        if (!root.TryGetProperty("@graph", out _))
        {
            violations.Add(new ValidationViolation(
                "O-A2",
                ValidationSeverity.Error,
                FilePath: filePath,
                JsonPointer: "/@graph",
                Message: "Ontology is missing required '@graph' at root.", InstanceId: null));
        }
    }
}
