using System.Text.Json;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// OWL 2 DL structural conformance, evaluated over the RAW element records of each .atlas.jsonld file.
/// </summary>
internal static class OwlDlConformance
{
    public const string D1FillerArity   = "O-A13";  // owl:Restriction filler != exactly one
    public const string D2UndeclaredClassPos  = "O-A14";  // undeclared IRI in class position
    public const string D3WrongKindOnClass    = "O-A15";  // !P on class subject, P declared owl:*Property
    public const string D3UndeclaredOnClass   = "O-A16";  // !P on class subject, P declared nowhere
    public const string ReservedTraversalName = "O-A17";  // User-authored element ends in '/traversal'

    public static readonly string[] RuleIds =
        [D1FillerArity, D2UndeclaredClassPos, D3WrongKindOnClass, D3UndeclaredOnClass, ReservedTraversalName];

    /// <summary>
    /// The ways to express a value restriction. An <c>owl:Restriction</c> must carry EXACTLY ONE of these, or it is not a
    /// class expression at all. Cardinality restrictions are included because they too are value restrictions in OWL 2 — switching
    /// the value form to a cardinality is valid, switching it to nothing is not.
    /// </summary>
    private static readonly HashSet<string> Fillers = new(StringComparer.Ordinal)
    {
        OwlNs + "someValuesFrom",                   OwlNs + "allValuesFrom",         OwlNs + "hasValue",         OwlNs + "hasSelf",
        OwlNs + "minCardinality",                   OwlNs + "maxCardinality",        OwlNs + "cardinality",
        OwlNs + "minQualifiedCardinality",          OwlNs + "maxQualifiedCardinality", OwlNs + "qualifiedCardinality",
    };

    /// <summary>
    /// Predicates whose value is a CLASS EXPRESSION, and must therefore resolve to a declared <c>owl:Class</c>. <c>owl:onProperty</c>
    /// is deliberately absent, because it legitimately points at an <c>owl:ObjectProperty</c> / <c>owl:DatatypeProperty</c> and
    /// checking it would produce false positives.
    /// </summary>
    private static readonly HashSet<string> ClassPositions = new(StringComparer.Ordinal)
    {
        OwlNs + "allValuesFrom",
        OwlNs + "someValuesFrom",
        OwlNs + "onClass",          // qualified cardinality
    };

    /// <summary>
    /// System annotation vocabulary that may be asserted on a class subject even when its <c>owl:AnnotationProperty</c> declaration
    /// is absent from the resolution context.
    /// </summary>
    private static readonly HashSet<string> SystemAnnotationTerms = new(StringComparer.Ordinal)
    {
        "urn:atlas:vocab:fieldSequence",     "urn:atlas:vocab:timeAxisField",
        "urn:atlas:vocab:traversalProperty", "urn:atlas:vocab:sourceField",  "urn:atlas:vocab:targetField",
        "urn:atlas:vocab:inverseName",       "urn:atlas:vocab:inverseProperty",
        "urn:atlas:vocab:isAbstract",
        "urn:atlas:vocab:enumKeyType",       "urn:atlas:vocab:enumMembers",  "urn:atlas:vocab:enumKey",   "urn:atlas:vocab:enumName",  "urn:atlas:vocab:enumType",
    };

    /// <summary>
    /// The fixed prefixes a <c>.atlas.jsonld</c> file may assume even with NO libraries loaded. When the library files are not on
    /// the scan path the ontology's <c>@context</c> resolves to nothing, yet every fixture still writes <c>owl:Restriction</c>.
    /// Declaring them here keeps the conformance pass from misreading these prefixes as undeclared IRIs.
    /// </summary>
    private static readonly Dictionary<string, string> WellKnownPrefixes = new(StringComparer.Ordinal)
    {
        ["rdf"]   = RdfNs,
        ["rdfs"]  = RdfsNs,
        ["owl"]   = OwlNs,
        ["xsd"]   = XsdNs,
        ["fno"]   = FnoNs,
        ["atlas"] = "urn:atlas:vocab:",
    };

    private const string RdfNs  = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private const string RdfsNs = "http://www.w3.org/2000/01/rdf-schema#";
    private const string OwlNs  = "http://www.w3.org/2002/07/owl#";
    private const string XsdNs  = "http://www.w3.org/2001/XMLSchema#";
    private const string FnoNs  = "https://w3id.org/function/ontology#";

    private const string OwlClass              = OwlNs + "Class";
    private const string OwlRestriction        = OwlNs + "Restriction";
    private const string OwlOnProperty         = OwlNs + "onProperty";
    private const string OwlObjectProperty     = OwlNs + "ObjectProperty";
    private const string OwlDatatypeProperty   = OwlNs + "DatatypeProperty";
    private const string OwlAnnotationProperty = OwlNs + "AnnotationProperty";
    private const string RdfsDatatype          = RdfsNs + "Datatype";

    /// <summary>
    /// Evaluates the OWL 2 DL conformance check over the given file set and returns the resulting violations.
    /// </summary>
    /// <param name="scanFilePaths">
    /// Every .atlas.jsonld file that must be evaluated. Libraries referenced from their <c>@context</c> are loaded for
    /// resolution only and are not themselves scanned.
    /// </param>
    /// <param name="reportFilePath">When given, the file path reported on every violation; otherwise the scanned file's name.</param>
    public static List<ValidationViolation> Scan(IReadOnlyList<string> scanFilePaths, string? reportFilePath = null)
    {
        var violations = new List<ValidationViolation>();

        // Keyed by full path, case-insensitively, so one file reached through two spellings or as
        // both a scan target and a library loads once; this also breaks reference cycles in
        // LoadClosure.
        var closure = new Dictionary<string, JsonDocument>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // The closure follows what each file's @context REFERENCES, so library prefixes resolve
            // even when the library files are not part of the scan set.
            foreach (var absPath in scanFilePaths)
            {
                LoadClosure(absPath, closure);
            }

            // With nothing loaded there is no declaration pool and no document to scan, so no
            // violations result.
            if (closure.Count == 0)
            {
                return violations;
            }

            // The context is built only after every closure has loaded, so a scanned file can
            // resolve a term declared in a library that a later scan path pulled in.
            var context = BuildContext(closure.Values);

            // Only the scanned files are checked. The library documents join the declaration pool via BuildContext but are
            // not iterated here.
            foreach (var absPath in scanFilePaths)
            {
                // The lookup uses the same normalisation as LoadClosure; a path that failed to
                // normalise or to parse never entered the closure and is skipped without a
                // violation.
                var normalized = SafeFullPath(absPath);
                if (normalized is null || !closure.TryGetValue(normalized, out var doc))
                {
                    continue;
                }

                // Several scanned files reported under one label cannot be told apart in the
                // output.
                var label = reportFilePath ?? Path.GetFileName(normalized);
                ScanDocument(doc, context, label, violations);
            }
        }
        finally
        {
            // Each JsonDocument holds pooled buffers, so every loaded document is disposed here,
            // even when a check throws part-way.
            foreach (var doc in closure.Values)
            {
                doc.Dispose();
            }
        }

        return violations;
    }

    /// <summary>
    /// Adds <paramref name="path"/> to <paramref name="sink"/> and, recursively, every path its own <c>@context</c> references. A
    /// top-level string <c>@context</c> entry that is not a URL names another <c>.atlas.jsonld</c> document (the library link — for
    /// example <c>"skos-owl3-flattened.atlas.jsonld"</c>). Unreadable or malformed files are skipped silently.
    /// </summary>
    private static void LoadClosure(string path, Dictionary<string, JsonDocument> sink)
    {
        var full = SafeFullPath(path);
        // Checking the sink first stops a library that references itself, directly or through
        // another library, from recursing without end.
        if (full is null || sink.ContainsKey(full) || !File.Exists(full))
        {
            return;
        }

        JsonDocument document;
        try
        {
            // A parse failure is swallowed, so a malformed library counts only as having no
            // declarations and yields no violation of its own.
            document = JsonDocument.Parse(File.ReadAllText(full));
        }
        catch
        {
            return;
        }

        // The document enters the sink before its references are followed, so a cycle meets
        // ContainsKey and stops.
        sink[full] = document;

        var directory = Path.GetDirectoryName(full);
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("@context", out var context))
        {
            return;
        }

        foreach (var libraryRef in CollectLibraryRefs(context))
        {
            // A relative reference resolves against the directory of the file that names it, not
            // the working directory.
            LoadClosure(Path.Combine(directory, libraryRef), sink);
        }
    }

    /// <summary>
    /// Yields the string entries of a <c>@context</c> that name another <c>.atlas.jsonld</c> DOCUMENT (as distinct from a JSON-LD term
    /// map). An object is never a document reference; a URL is a remote context, not a local file.
    /// </summary>
    private static IEnumerable<string> CollectLibraryRefs(JsonElement ctx)
    {
        // Object entries, meaning term maps, are ignored deliberately; only strings, or strings
        // nested in arrays, can name a file.
        switch (ctx.ValueKind)
        {
            case JsonValueKind.Array:
                foreach (var entry in ctx.EnumerateArray())
                {
                    foreach (var nested in CollectLibraryRefs(entry))
                    {
                        yield return nested;
                    }
                }

                break;

            case JsonValueKind.String:
                {
                    var str = ctx.GetString();
                    if (!string.IsNullOrEmpty(str) && IsLocalFileReference(str))
                    {
                        yield return str;
                    }

                    break;
                }
        }
    }

    /// <summary>
    /// Only these three schemes count as remote; any other string, including a bare relative name,
    /// is treated as a path next to the referencing file.
    /// </summary>
    private static bool IsLocalFileReference(string reference) =>
        !reference.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
        !reference.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
        !reference.StartsWith("urn:", StringComparison.OrdinalIgnoreCase);

    private static string? SafeFullPath(string path)
    {
        try
        {
            // GetFullPath throws on an invalid path; null lets callers skip the path instead of
            // failing the whole scan.
            return Path.GetFullPath(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds one prefix/term table and one declaration table across EVERY loaded document. Declarations merge across documents
    /// so a term declared in a library still counts as declared for the ontology's own elements.
    /// </summary>
    private static ResolutionContext BuildContext(IEnumerable<JsonDocument> docs)
    {
        var context = new ResolutionContext();

        // The fixed prefixes go in first, so a document's own @context can override them; later
        // documents overwrite earlier ones on a clash.
        foreach (var (prefix, iri) in WellKnownPrefixes)
        {
            context.Prefixes[prefix] = iri;
        }

        // Materialised because the documents are walked twice: once for every prefix and term, and
        // again for declarations that expand through them.
        var all = docs.ToList();

        foreach (var doc in all)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("@context", out var ctx))
            {
                continue;
            }

            CollectPrefixesAndTerms(ctx, context);
        }

        // Declarations are read only after all prefixes are known, so an @id in one document may
        // use a prefix that only another document defines.
        foreach (var doc in all)
        {
            foreach (var entry in GraphEntries(doc))
            {
                var id = ReadId(entry);
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                var full = context.Expand(id);

                var types = ReadTypeSet(entry, context);
                if (types.Count > 0)
                {
                    if (!context.Declarations.TryGetValue(full, out var set))
                    {
                        // Types from every document are unioned per IRI, so one IRI declared as
                        // both a class and a property keeps both types; this is what lets the
                        // punning message fire.
                        context.Declarations[full] = set = new HashSet<string>(StringComparer.Ordinal);
                    }

                    foreach (var t in types)
                    {
                        set.Add(t);
                    }
                }

                // The reserved-traversal-name rule exempts every IRI that an element names as its traversal property.
                foreach (var property in entry.EnumerateObject())
                {
                    // Matched on the expanded name, so "atlas:traversalProperty", a bare term, or
                    // the full IRI all count.
                    if (!property.Name.StartsWith('@') &&
                        string.Equals(context.Expand(property.Name), "urn:atlas:vocab:traversalProperty", StringComparison.Ordinal))
                    {
                        foreach (var collidingName in ReadIdValues(property.Value))
                        {
                            context.TraversalBackLinked.Add(context.Expand(collidingName));
                        }
                    }
                }
            }
        }

        return context;
    }

    /// <summary>
    /// Walks an (object or array form) <c>@context</c> and records every prefix and term. A string value ending in ':', '#' or '/'
    /// is a prefix; any other string, or the <c>@id</c> of a sub-object, is a term.
    /// </summary>
    private static void CollectPrefixesAndTerms(JsonElement ctx, ResolutionContext sink)
    {
        switch (ctx.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var entry in ctx.EnumerateObject())
                {
                    if (entry.Name.StartsWith('@'))
                    {
                        continue;
                    }

                    var iri = entry.Value.ValueKind switch
                    {
                        JsonValueKind.Object => entry.Value.TryGetProperty("@id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null,
                        JsonValueKind.String => entry.Value.GetString(),
                        _                    => null,
                    };

                    if (string.IsNullOrEmpty(iri))
                    {
                        continue;
                    }

                    // Only a plain string ending in ':', '#' or '/' becomes a prefix; an object
                    // with such an @id is still stored as a term.
                    if (entry.Value.ValueKind == JsonValueKind.String && (iri.EndsWith(':') || iri.EndsWith('#') || iri.EndsWith('/')))
                    {
                        sink.Prefixes[entry.Name] = iri;
                    }
                    else
                    {
                        sink.Terms[entry.Name] = iri;
                    }
                }

                break;

            case JsonValueKind.Array:
                foreach (var item in ctx.EnumerateArray())
                {
                    CollectPrefixesAndTerms(item, sink);
                }
                break;
        }
    }

    private static void ScanDocument(JsonDocument doc, ResolutionContext context, string fileLabel, List<ValidationViolation> violations)
    {
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (!root.TryGetProperty("@graph", out var graph))
        {
            return;
        }

        if (graph.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var entryIndex = 0;
        foreach (var entry in graph.EnumerateArray())
        {
            // The index advances before the non-object check, so pointers match JSON array
            // positions even when some entries are skipped.
            var entryPointer = $"/@graph/{entryIndex++}";
            if (entry.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // The reserved-name rule runs only on top-level graph entries; Walk reaches nested
            // nodes for the other rules.
            CheckReservedTraversalName(entry, context, fileLabel, entryPointer, violations);
            Walk(entry, context, fileLabel, entryPointer, violations);
        }
    }

    private static void Walk(JsonElement element, ResolutionContext context, string fileLabel, string pointer, List<ValidationViolation> violations)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                {
                    var types = ReadTypeSet(element, context);

                    if (types.Contains(OwlRestriction))
                    {
                        CheckFillerArity(element, context, fileLabel, pointer, violations);
                    }

                    if (types.Contains(OwlClass))
                    {
                        CheckClassSubjectPredicates(element, context, fileLabel, pointer, violations);
                    }

                    foreach (var property in element.EnumerateObject())
                    {
                        // Keyword keys are never expanded as predicates, so "@type" or "@id" can
                        // never be mistaken for a class position.
                        if (property.Name.StartsWith('@'))
                        {
                            // @context / @graph bodies and the like: recurse so nested keywords are still walked, but a bare
                            // string there is a term list, never a class position.
                            if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                            {
                                Walk(property.Value, context, fileLabel, pointer + "/" + property.Name, violations);
                            }

                            continue;
                        }

                        var predicate = context.Expand(property.Name);

                        if (ClassPositions.Contains(predicate))
                        {
                            // A class-position value is still walked afterwards, so a nested
                            // restriction or class inside it gets its own checks.
                            CheckClassPosition(property.Value, predicate, property.Name, context, fileLabel, pointer + "/" + property.Name, violations);
                        }

                        Walk(property.Value, context, fileLabel, pointer + "/" + property.Name, violations);
                    }

                    break;
                }

            case JsonValueKind.Array:
                {
                    var index = 0;
                    foreach (var item in element.EnumerateArray())
                    {
                        Walk(item, context, fileLabel, $"{pointer}/{index++}", violations);
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// An <c>owl:Restriction</c> must carry EXACTLY ONE filler. Zero means OWL tools drop the whole axiom — the class-expression
    /// assertion silently vanishes; two fillers match no W3C production and are equally unparseable.
    /// </summary>
    private static void CheckFillerArity(JsonElement restriction, ResolutionContext context, string fileLabel, string pointer, List<ValidationViolation> violations)
    {
        // Raw names are kept, not expanded IRIs, so the message quotes what the author wrote;
        // "owl:hasValue" and its full IRI on one node count as two fillers.
        var fillers = new List<string>();
        foreach (var property in restriction.EnumerateObject())
        {
            if (!property.Name.StartsWith('@') && Fillers.Contains(context.Expand(property.Name)))
            {
                fillers.Add(property.Name);
            }
        }

        // Exactly one filler passes. The unqualified cardinalities qualify on their own, so
        // owl:onClass is not required here.
        if (fillers.Count == 1)
        {
            return;
        }

        // Named so the author can find the element: the restricted property when there is one, else a note that there is none.
        var restrictedProperty = ReadFirstIdValue(restriction, "owl:onProperty", context) ?? "(no owl:onProperty)";

        var reason = fillers.Count == 0
            ? $"owl:Restriction on '{restrictedProperty}' carries no filler. OWL 2's Mapping to RDF Graphs pairs owl:onProperty with EXACTLY ONE of owl:someValuesFrom / owl:allValuesFrom / owl:hasValue / owl:hasSelf / a cardinality; " +
              $"a filler-less restriction matches no production, so it is not a class expression at all and OWL tools drop the axiom. Use 'owl:minCardinality 0' for a value-free attachment " +
              $"(ADR 028 decision 1) or 'owl:cardinality 1' for a compound field (decision 2)."
            : $"owl:Restriction on '{restrictedProperty}' carries {fillers.Count} fillers ({string.Join(", ", fillers)}). Exactly one is well-formed: two or more match " +
              $"several productions and are as ill-formed as none. Split them into one owl:Restriction node per filler.";

        violations.Add(new ValidationViolation(D1FillerArity, ValidationSeverity.Error, fileLabel, pointer, null, reason));
    }

    /// <summary>
    /// A class-position value must resolve to a declared <c>owl:Class</c>. An undeclared IRI in these positions leaves the axiom
    /// unparseable as OWL 2 DL; an IRI that resolves to a declared PROPERTY is the punning case (legal, but almost always a mistake
    /// here) and gets a different message because its remedy is different. No external resource is fetched.
    /// </summary>
    private static void CheckClassPosition(JsonElement value, string predicate, string rawPredicate, ResolutionContext context, string fileLabel, string pointer, List<ValidationViolation> violations)
    {
        foreach (var rawId in ReadIdValues(value))
        {
            if (string.IsNullOrEmpty(rawId))
            {
                continue;
            }

            var full = context.Expand(rawId);

            // Blank nodes, the built-in vocabularies and the whole urn:atlas:vocab: namespace pass
            // without a declaration; datatypes also pass, since these positions accept data
            // ranges.
            if (full.StartsWith("_:", StringComparison.Ordinal) ||       // blank node
                IsBuiltinNamespace(full) ||                              // owl:/rdf:/rdfs:/xsd:
                full.StartsWith("urn:atlas:vocab:", StringComparison.Ordinal) ||
                context.IsDeclared(full, OwlClass) ||
                context.IsDeclared(full, RdfsDatatype))
            {
                continue;
            }

            // Only object and datatype property declarations select the punning message; anything
            // else gets the undeclared message, even if the IRI is declared as another kind.
            var isProperty = context.IsDeclared(full, OwlObjectProperty) || context.IsDeclared(full, OwlDatatypeProperty);

            var reason = isProperty
                ? $"'{rawId}' is used in class position (via {rawPredicate}) but is declared as a " +
                  $"PROPERTY, not an owl:Class. OWL 2 permits class/property punning, so the two readings are interpreted independently and no entailment flows between them — the class " +
                  $"simply does not exist. Name a declared owl:Class here, or express the fact without a class expression (ADR 028 decisions 2 and 4 move " +
                  $"compound fields and function provenance off this shape)."
                : $"'{rawId}' is used in class position (via {rawPredicate}) but is declared " +
                  $"nowhere in this ontology, its libraries, or atlas-core. An undeclared IRI in class position leaves the axiom unparseable as OWL 2 DL. Declare it as an owl:Class " +
                  $"(or rdfs:Datatype), or correct the reference.";

            violations.Add(new ValidationViolation(D2UndeclaredClassPos, ValidationSeverity.Error, fileLabel, pointer, null, reason));
        }
    }

    /// <summary>
    /// An element declared <c>owl:Class</c> may be the subject only of the structural RDF/RDFS/OWL vocabulary; every other
    /// assertion on it must use a property declared <c>owl:AnnotationProperty</c>. A term declared as a datatype / object property
    /// or not at all would not parse as OWL 2 DL, although RDF and RDFS tools rarely reject such a file.
    /// </summary>
    private static void CheckClassSubjectPredicates(JsonElement classEntry, ResolutionContext context, string fileLabel, string pointer, List<ValidationViolation> violations)
    {
        var id = ReadId(classEntry);
        // Without a string @id, messages name the subject as "(anonymous class)".
        var subject = string.IsNullOrEmpty(id) ? "(anonymous class)" : id;

        foreach (var property in classEntry.EnumerateObject())
        {
            if (property.Name.StartsWith('@'))
            {
                continue;
            }

            var predicate = context.Expand(property.Name);

            // rdf:type / rdfs:subClassOf / owl:equivalentClass and the rest of the structural RDF/RDFS/OWL vocabulary require
            // no declaration.
            if (IsStructuralNamespace(predicate))
            {
                continue;
            }

            if (context.IsDeclared(predicate, OwlAnnotationProperty))
            {
                continue;
            }

            // System annotation vocabulary is admitted even when its declaration is absent from this resolution context.
            if (SystemAnnotationTerms.Contains(predicate))
            {
                continue;
            }

            if (context.IsDeclared(predicate, OwlDatatypeProperty) || context.IsDeclared(predicate, OwlObjectProperty))
            {
                violations.Add(new ValidationViolation(D3WrongKindOnClass, ValidationSeverity.Error, fileLabel, pointer + "/" + property.Name, null,
                    $"Class '{subject}' asserts '{property.Name}', which is declared " +
                    $"as an owl:DatatypeProperty / owl:ObjectProperty. Those describe INDIVIDUALS; an assertion on a class subject must use an owl:AnnotationProperty. " +
                    $"Redeclare the term as owl:AnnotationProperty (ADR 028 decision 5)."));

                continue;
            }

            violations.Add(new ValidationViolation(D3UndeclaredOnClass, ValidationSeverity.Error, fileLabel, pointer + "/" + property.Name, null,
                $"Class '{subject}' asserts '{property.Name}', which is declared " +
                $"nowhere in this ontology, its libraries, or atlas-core. Every term asserted on an owl:Class subject must be declared owl:AnnotationProperty — an undeclared term is in no " +
                $"property set to compare against, which is why this case survives a check that only looks for the wrong KIND of declaration (ADR 028 decision 5)."));
        }
    }

    /// <summary>
    /// A user-authored element ending in the reserved <c>/traversal</c> segment would collide with the traversal projection Atlas
    /// generates for a relationship (the projection is <c>&lt;name&gt;/traversal</c>) — the hand-authored element would be
    /// silently overwritten by the generated one. Checked on the RESOLVED IRI so it also catches a suffix introduced through an
    /// elided <c>@base</c>, which the authored text does not spell.
    /// </summary>
    private static void CheckReservedTraversalName(JsonElement entry, ResolutionContext context, string fileLabel, string pointer, List<ValidationViolation> violations)
    {
        var id = ReadId(entry);
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        var full = context.Expand(id);
        // Ordinal and case-sensitive: "/Traversal" is not reserved.
        if (!full.EndsWith("/traversal", StringComparison.Ordinal))
        {
            return;
        }

        // An object property that some element names as its traversal property is that element's own traversal property,
        // not a collision.
        var types = ReadTypeSet(entry, context);
        // Both conditions are needed: a non-property ending in /traversal is flagged even if
        // someone names it, and so is an object property that nobody names.
        if (types.Contains(OwlObjectProperty) && context.TraversalBackLinked.Contains(full))
        {
            return;
        }

        violations.Add(new ValidationViolation(ReservedTraversalName, ValidationSeverity.Error, fileLabel, pointer + "/@id", null,
            $"'{id}' ends in the reserved '/traversal' " +
            $"segment, which Atlas mints for a relationship's traversal property (ADR 028 decisions 3 and 9). A user-authored name may not end in it, or it would collide " +
            $"with the projection of the class it shadows. This is the only reserved suffix — every other name, in any casing or style, is valid. Rename the element."));
    }

    private static bool IsBuiltinNamespace(string fullIri) =>
        fullIri.StartsWith(OwlNs, StringComparison.Ordinal) ||
        fullIri.StartsWith(RdfsNs, StringComparison.Ordinal) ||
        fullIri.StartsWith(RdfNs, StringComparison.Ordinal) ||
        fullIri.StartsWith(XsdNs, StringComparison.Ordinal);

    private static bool IsStructuralNamespace(string fullIri) =>
        fullIri.StartsWith(OwlNs, StringComparison.Ordinal) ||
        fullIri.StartsWith(RdfsNs, StringComparison.Ordinal) ||
        fullIri.StartsWith(RdfNs, StringComparison.Ordinal);

    private static IEnumerable<JsonElement> GraphEntries(JsonDocument doc)
    {
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("@graph", out var graph) || graph.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var entry in graph.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.Object)
            {
                yield return entry;
            }
        }
    }

    private static string? ReadId(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("@id", out var id) || id.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return id.GetString();
    }

    /// <summary>Reads <c>@type</c> (string or array) to a set of FULL IRIs.</summary>
    private static HashSet<string> ReadTypeSet(JsonElement entry, ResolutionContext context)
    {
        var types = new HashSet<string>(StringComparer.Ordinal);

        if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("@type", out var raw))
        {
            return types;
        }

        switch (raw.ValueKind)
        {
            case JsonValueKind.String:
                types.Add(context.Expand(raw.GetString()!));
                break;

            case JsonValueKind.Array:
                foreach (var item in raw.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        types.Add(context.Expand(item.GetString()!));
                    }
                }
                break;
        }

        return types;
    }

    /// <summary>
    /// Reads every IRI referred to at <paramref name="value"/>: a bare string IRI, an <c>{@id: …}</c> node, an <c>{@list: […]}</c>
    /// wrapper (<c>owl:unionOf</c> / <c>owl:members</c> value), or an array of any of those. Yields the raw CURIE/term, unexpanded.
    /// </summary>
    private static IEnumerable<string> ReadIdValues(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                {
                    var s = value.GetString();
                    if (!string.IsNullOrEmpty(s))
                    {
                        yield return s;
                    }

                    break;
                }

            case JsonValueKind.Object:
                {
                    if (value.TryGetProperty("@id", out var id) && id.ValueKind == JsonValueKind.String)
                    {
                        var s = id.GetString();
                        if (!string.IsNullOrEmpty(s))
                        {
                            yield return s;
                        }
                    }
                    else if (value.TryGetProperty("@list", out var list))
                    {
                        foreach (var item in ReadIdValues(list))
                        {
                            yield return item;
                        }
                    }

                    break;
                }

            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray())
                {
                    foreach (var id in ReadIdValues(item))
                    {
                        yield return id;
                    }
                }
                break;
        }
    }

    private static string? ReadFirstIdValue(JsonElement entry, string predicateCurie, ResolutionContext context)
    {
        // The predicate is expanded through the same context, so the lookup works whatever prefix
        // or term spelling the document used.
        var expanded = context.Expand(predicateCurie);
        foreach (var property in entry.EnumerateObject())
        {
            if (!property.Name.StartsWith('@') && string.Equals(context.Expand(property.Name), expanded, StringComparison.Ordinal))
            {
                foreach (var id in ReadIdValues(property.Value))
                {
                    // Only the first IRI of the first matching property is returned; later values
                    // are ignored.
                    return id;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The term/prefix context against which every IRI is resolved, plus the declaration table, merged across all loaded documents.
    /// </summary>
    private sealed class ResolutionContext
    {
        public Dictionary<string, string> Prefixes { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> Terms { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, HashSet<string>> Declarations { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Full IRIs that some element names as its traversal property.
        /// </summary>
        public HashSet<string> TraversalBackLinked { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Resolves a namespaced IRI: bare term -> mapped expansion, <c>prefix:suffix</c> -> mapped prefix + suffix, anything else
        /// unchanged.
        /// </summary>
        public string Expand(string iri)
        {
            if (string.IsNullOrEmpty(iri))
            {
                return string.Empty;
            }

            if (iri.StartsWith("_:", StringComparison.Ordinal))
            {
                return iri;            // blank node: never a class position, document-local by definition
            }

            var colon = iri.IndexOf(':');
            if (colon < 0)
            {
                // A term's expansion may itself be a CURIE, so it goes through one more prefix
                // expansion; a term is not looked up again.
                return Terms.TryGetValue(iri, out var expansion) ? ExpandCurie(expansion) : iri;
            }

            return ExpandCurie(iri);
        }

        private string ExpandCurie(string iri)
        {
            var colon = iri.IndexOf(':');
            // A leading colon means an empty prefix, which is left unexpanded.
            if (colon <= 0)
            {
                return iri;
            }

            var prefix = iri[..colon];
            var suffix = iri[(colon + 1)..];

            // An unknown prefix leaves the string as written, so an undeclared prefix shows up
            // later as an undeclared IRI.
            return Prefixes.TryGetValue(prefix, out var expan) ? expan + suffix : iri;
        }

        /// <summary>True when <paramref name="fullIri"/> is declared an instance of <paramref name="fullTypeIri"/> somewhere in this file set.</summary>
        public bool IsDeclared(string fullIri, string fullTypeIri)
        {
            return Declarations.TryGetValue(fullIri, out var types) && types.Contains(fullTypeIri);
        }

        /// <summary>True when <paramref name="fullIri"/> is declared as anything at all.</summary>
        public bool IsDeclaredAtAll(string fullIri) => Declarations.ContainsKey(fullIri);
    }
}
