using Selravo.Atlas.Infrastructure.Persistence.Models;
using VDS.RDF;
using VDS.RDF.Ontology;
using VDS.RDF.Parsing;

namespace Selravo.Atlas.Infrastructure.Persistence;

public partial class OntologyStore : IOntologyStore
{
    public IEnumerable<EnumerationType> GetEnumTypes()
    {
        foreach (var uri in GetAllSubClassUris("urn:atlas:vocab:EnumerationType"))
        {
            yield return BuildEnumType(uri);
        }
    }

    public EnumerationType? GetEnumType(string uri)
    {
        if (!IsSubClassOf(uri, "urn:atlas:vocab:EnumerationType"))
        {
            return null;
        }

        return BuildEnumType(uri);
    }

    /// <inheritdoc />
    public void AddEnumType(EnumTypeDefinition enumType)
    {
        ArgumentNullException.ThrowIfNull(enumType);

        // A null key type becomes an empty string, which is not among the supported types and is
        // rejected by the check below.
        var keyType = ExpandCurie(enumType.KeyType ?? "");
        // Only the expanded URI form is compared, so prefixed CURIE input such as xsd:integer is
        // accepted the same as the full URI.
        if (!SupportedEnumKeyTypes.Contains(keyType))
        {
            throw new InvalidOperationException(
                $"Enumeration Type '{enumType.Uri}' declares atlas:enumKeyType '{enumType.KeyType}'. " +
                "Supported key types are xsd:integer, xsd:long, xsd:float, xsd:double, xsd:boolean and " +
                "xsd:string (ADR 030) — integer, boolean and string travel as native JSON scalars; long, " +
                "float and double persist as typed value objects.");
        }

        // A null member list is treated as empty; an enum with no members still gets its type
        // triples and key type, but no atlas:enumMembers list.
        var members = enumType.Members ?? [];
        var names = new HashSet<string>(StringComparer.Ordinal);
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Holds the canonical keys in member order so the write loop can pair canonicalKeys[i]
        // with members[i].
        var canonicalKeys = new List<string>(members.Count);

        foreach (var member in members)
        {
            // atlas:enumName is what a function body types AND what code generation names the
            // generated static member, so it must be a legal identifier.
            if (string.IsNullOrEmpty(member.Name) || !IsLegalEnumMemberName(member.Name))
            {
                throw new InvalidOperationException(
                    $"Enumeration Type '{enumType.Uri}' member name '{member.Name}' is not a legal " +
                    "identifier. atlas:enumName is what a function body types and what codegen names the " +
                    "generated static member, so it must be a letter or underscore followed by letters, " +
                    "digits or underscores (ADR 030).");
            }

            // Member names are unique WITHIN one enum (the same scoped-not-global rule a
            // compound's field names follow).
            if (!names.Add(member.Name))
            {
                throw new InvalidOperationException(
                    $"Enumeration Type '{enumType.Uri}' declares atlas:enumName '{member.Name}' twice. " +
                    "Member names are unique WITHIN one enum (the same scoped-not-global rule a " +
                    "compound's field names follow).");
            }

            // Keys are compared after canonicalisation, so for an xsd:integer enum "+1" and "01"
            // both become "1" and are caught as duplicates.
            var canonicalKey = CanonicaliseEnumKey(member.Key, keyType, enumType.Uri, member.Name);
            if (!keys.Add(canonicalKey))
            {
                throw new InvalidOperationException(
                    $"Enumeration Type '{enumType.Uri}' declares atlas:enumKey '{canonicalKey}' twice " +
                    $"(member '{member.Name}'). The key set is closed and keys identify members on " +
                    "the wire, so duplicates are unresolvable.");
            }

            canonicalKeys.Add(canonicalKey);
        }

        // Assert alone would leave the OLD enumMembers list attached to the subject behind a fresh
        // one — there is no unique-property constraint to make it overwrite — so drop the
        // previous persisted state first.
        RetractEnumType(enumType.Uri);

        var subject = _graph.CreateUriNode(new Uri(enumType.Uri));

        // rdf:type owl:Class + rdfs:subClassOf NodeBase and EnumerationType.
        _graph.Assert(new Triple(
            subject,
            _graph.CreateUriNode(new Uri(RdfType)),
            _graph.CreateUriNode(new Uri(OwlClass))));
        _graph.Assert(new Triple(
            subject,
            _graph.CreateUriNode(new Uri(RdfsSubClassOf)),
            _graph.CreateUriNode(new Uri("urn:atlas:vocab:NodeBase"))));
        _graph.Assert(new Triple(
            subject,
            _graph.CreateUriNode(new Uri(RdfsSubClassOf)),
            _graph.CreateUriNode(new Uri("urn:atlas:vocab:EnumerationType"))));

        if (!string.IsNullOrEmpty(enumType.Label))
        {
            // Label and comment are written only when non-empty, so reading back a missing or
            // empty value yields null either way.
            _graph.CreateOntologyResource(new Uri(enumType.Uri)).AddLabel(enumType.Label);
        }

        if (!string.IsNullOrEmpty(enumType.Comment))
        {
            _graph.CreateOntologyResource(new Uri(enumType.Uri)).AddComment(enumType.Comment);
        }

        _graph.Assert(new Triple(
            subject,
            _graph.CreateUriNode(new Uri("urn:atlas:vocab:enumKeyType")),
            _graph.CreateUriNode(new Uri(keyType))));

        if (members.Count > 0)
        {
            var rdfsLabel = _graph.CreateUriNode(new Uri(RdfsLabel));
            var keyUri = _graph.CreateUriNode(new Uri("urn:atlas:vocab:enumKey"));
            var nameUri = _graph.CreateUriNode(new Uri("urn:atlas:vocab:enumName"));

            var nodes = new List<INode>(members.Count);
            // Member order is kept by building the RDF list from nodes in declaration order.
            for (var i = 0; i < members.Count; i++)
            {
                // A BLANK node per member: blank identity is graph-local, so two enums'
                // same-named members never unify.
                var memberNode = _graph.CreateBlankNode();
                _graph.Assert(new Triple(
                    memberNode,
                    keyUri,
                    EnumKeyLiteral(canonicalKeys[i], keyType)));
                _graph.Assert(new Triple(
                    memberNode,
                    nameUri,
                    _graph.CreateLiteralNode(members[i].Name)));
                // An empty member label writes no rdfs:label triple, and it reads back as null.
                if (!string.IsNullOrEmpty(members[i].Label))
                {
                    _graph.Assert(new Triple(
                        memberNode,
                        rdfsLabel,
                        _graph.CreateLiteralNode(members[i].Label!)));
                }
                nodes.Add(memberNode);
            }

            _graph.Assert(new Triple(
                subject,
                _graph.CreateUriNode(new Uri("urn:atlas:vocab:enumMembers")),
                AssertRdfList(nodes)));
        }

        MarkDirty();
    }

    /// <inheritdoc />
    public void RemoveEnumType(string uri)
    {
        // Non-enum URIs are ignored silently, so an unrelated class with the same URI is never
        // retracted through this path.
        if (!IsSubClassOf(uri, "urn:atlas:vocab:EnumerationType"))
        {
            return;
        }

        RetractEnumType(uri);
        MarkDirty();
    }

    /// <inheritdoc />
    public IEnumerable<EnumTypeDependent> GetEnumTypeDependents(string uri)
    {
        // A property typed by this enum, a property pinning one of its compound fields to it,
        // and a type pinning one of its own properties to it are each flagged with their own
        // reason key.
        foreach (var prop in GetProperties())
        {
            // URIs are compared ordinally, so a CURIE form of the same enum is not treated as a
            // match.
            if (string.Equals(prop.EnumType, uri, StringComparison.Ordinal))
            {
                yield return new EnumTypeDependent(
                    prop.Uri, "property", "property-typed-by-enum");
            }

            // Only pins on compound fields (FieldEnumOverrides values) are checked; a property can
            // be reported twice, once for each reason, when it both is typed by the enum and pins
            // a field to it.
            if (prop.CompoundRange?.FieldEnumOverrides is { } fieldEnums &&
                fieldEnums.Values.Contains(uri, StringComparer.Ordinal))
            {
                yield return new EnumTypeDependent(
                    prop.Uri, "property", "property-pins-field-to-enum");
            }
        }

        foreach (var typeUri in GetClassesDeclaringPins())
        {
            if (ReadDeclaredPinsRaw(typeUri).Any(pin =>
                    pin.FieldEnumOverrides is { } fieldEnums &&
                    fieldEnums.Values.Contains(uri, StringComparer.Ordinal)))
            {
                yield return new EnumTypeDependent(
                    typeUri, "type", "type-pins-property-to-enum");
            }
        }
    }

    /// <summary>
    /// Removes an Enumeration Type subject and everything persisted directly beneath it in one
    /// move: the atlas:enumMembers RDF list's cons cells and their blank member nodes (plus the
    /// members' own property triples), then the subject's own triples. Blank nodes strand
    /// permanently when their parent is retracted rather than cascaded, so the descent happens
    /// here, before the subject goes.
    /// </summary>
    private void RetractEnumType(string enumUri)
    {
        // When the subject node does not exist in the graph there is no list to descend into, but
        // RetractBySubjectUri still runs.
        var subject = _graph.GetUriNode(new Uri(enumUri));
        if (subject is not null)
        {
            var enumMembersUri = _graph.CreateUriNode(new Uri("urn:atlas:vocab:enumMembers"));
            var heads = _graph.GetTriplesWithSubjectPredicate(subject, enumMembersUri)
                .Select(t => t.Object)
                .ToList();
            // Every attached list is retracted, not just the first, so a subject that wrongly
            // carries two atlas:enumMembers lists is fully cleaned.
            foreach (var head in heads)
            {
                RetractEnumMemberList(head);
            }
        }

        RetractBySubjectUri(enumUri);
    }

    /// <summary>
    /// Retracts a persisted rdf:List of member nodes — cons cells, member blank nodes AND the
    /// members' own property triples — walking rest chains till rdf:nil. Guarded against
    /// cyclic input: a malformed cyclic list (a cons cell that is its own rest) could otherwise
    /// loop forever, so a node already retracted is never re-entered.
    /// </summary>
    private void RetractEnumMemberList(INode head)
    {
        var firstUri = _graph.CreateUriNode(new Uri(RdfFirst));
        var restUri = _graph.CreateUriNode(new Uri(RdfRest));

        var seen = new HashSet<INode>();
        var node = head;
        // Stops at rdf:nil (a URI node) or any non-blank rest, and the seen set ends the walk on a
        // cycle, such as a cons cell that is its own rest, instead of looping.
        while (node is IBlankNode && seen.Add(node))
        {
            // The rest pointer is read before the cell's triples are retracted; once the cell is
            // gone the next link can no longer be found.
            var nextRest = _graph.GetTriplesWithSubjectPredicate(node, restUri)
                .Select(t => t.Object)
                .FirstOrDefault();
            // Member nodes are materialised with ToList before retraction so the graph is not
            // modified while its triples are still being enumerated.
            foreach (var member in _graph.GetTriplesWithSubjectPredicate(node, firstUri)
                .Select(t => t.Object)
                .OfType<IBlankNode>()
                .ToList())
            {
                // Each member's own triples (key, name, label) go first, because after the cons
                // cell drops its rdf:first link nothing points at the blank member any more.
                foreach (var t in _graph.GetTriplesWithSubject(member).ToList())
                {
                    _graph.Retract(t);
                }
            }
            foreach (var t in _graph.GetTriplesWithSubject(node).ToList())
            {
                _graph.Retract(t);
            }
            if (nextRest is null)
            {
                break;
            }
            node = nextRest;
        }
    }

    /// <summary>
    /// Builds an <see cref="EnumerationType"/> from the persisted Enumeration Type subject.
    /// Tolerates an old shallow file on read (label/comment only, no keyType/members), so the
    /// plain read APIs never fail on it.
    /// </summary>
    private EnumerationType BuildEnumType(string subjectUri)
    {
        var subject = _graph.GetUriNode(new Uri(subjectUri));
        var ont = _graph.CreateOntologyResource(new Uri(subjectUri));
        var label = ont.Label.FirstOrDefault()?.Value;
        var comment = ont.Comment.FirstOrDefault()?.Value;

        // A subject missing from the graph, or an older file without a key type, yields an empty
        // key type string rather than an error.
        var keyType = subject is null
            ? new List<string>()
            : ReadUriValues(subject, "urn:atlas:vocab:enumKeyType").Distinct(StringComparer.Ordinal).ToList();
        // Duplicate identical key types are collapsed by Distinct first; only truly conflicting
        // declarations throw.
        if (keyType.Count > 1)
        {
            throw new InvalidOperationException(
                $"Enumeration Type '{subjectUri}' declares more than one atlas:enumKeyType " +
                $"({string.Join(", ", keyType)}); exactly one is allowed.");
        }

        var memberRefs = subject is null
            ? new List<INode>()
            : _graph.GetTriplesWithSubjectPredicate(
                    subject, _graph.CreateUriNode(new Uri("urn:atlas:vocab:enumMembers")))
                .Select(t => t.Object)
                .ToList();
        if (memberRefs.Count > 1)
        {
            throw new InvalidOperationException(
                $"Enumeration Type '{subjectUri}' declares more than one atlas:enumMembers list; exactly one is allowed.");
        }

        var members = new List<EnumMember>();
        if (memberRefs.Count == 1)
        {
            foreach (var memberNode in TraverseRdfListNodes(memberRefs[0]))
            {
                var keyValue = ReadLiteralValue(memberNode, "urn:atlas:vocab:enumKey");
                var nameValue = ReadLiteralValue(memberNode, "urn:atlas:vocab:enumName");
                // A list entry with neither key nor name is skipped; one with only one of them is
                // kept and the missing part becomes an empty string.
                if (keyValue is null && nameValue is null)
                {
                    continue;
                }

                members.Add(new EnumMember(
                    keyValue ?? "",
                    nameValue ?? "",
                    ReadLiteralValue(memberNode, RdfsLabel)));
            }
        }

        var sourceLibrary = ResolveSourceLibrary(subjectUri);

        return new EnumerationType(
            subjectUri,
            label,
            comment,
            keyType.FirstOrDefault() ?? "",
            members,
            sourceLibrary);
    }

    /// <summary>
    /// Canonicalises a member's declared lexical key form to the ONE canonical lexical form of
    /// its declared key type (ADR 030). A malformed member key fails HERE at the persistence
    /// write, so every caller gets the same diagnostic.
    /// </summary>
    private static string CanonicaliseEnumKey(string? key, string keyType, string enumUri, string memberName)
    {
        var raw = key ?? "";

        // double parsing always uses the invariant culture, so "1,5" is never read as one and a
        // half.
        static bool TryParse(
            string candidate,
            System.Globalization.NumberStyles styles,
            out double value) => double.TryParse(candidate, styles, System.Globalization.CultureInfo.InvariantCulture, out value);

        switch (keyType)
        {
            case XsdInteger:
                // xsd:integer is held in a long, so keys beyond the 64-bit range fail as invalid
                // here, not as overflow later.
                if (!long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var integer))
                {
                    throw new InvalidOperationException(
                        $"Enumeration Type '{enumUri}' member '{memberName}' has atlas:enumKey " +
                        $"'{raw}', which is not a valid xsd:integer — the key type this enum declares.");
                }
                // Re-printing the parsed value gives the canonical form: "+007" becomes "7", "-0"
                // becomes "0".
                return integer.ToString(System.Globalization.CultureInfo.InvariantCulture);

            case XsdLong:
                if (!long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var lng))
                {
                    throw new InvalidOperationException(
                        $"Enumeration Type '{enumUri}' member '{memberName}' has atlas:enumKey " +
                        $"'{raw}', which is not a valid xsd:long — the key type this enum declares.");
                }
                // Long is NOT a JSON number (ADR 028, the precision ruling) — it persists as a
                // typed literal like its property range.
                return lng.ToString(System.Globalization.CultureInfo.InvariantCulture);

            case "http://www.w3.org/2001/XMLSchema#float":
                if (!float.TryParse(raw, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var flt) || !float.IsFinite(flt))
                {
                    throw new InvalidOperationException(
                        $"Enumeration Type '{enumUri}' member '{memberName}' has atlas:enumKey " +
                        $"'{raw}', which is not a valid xsd:float — the key type this enum declares. " +
                        "Keys must be finite numbers.");
                }
                // Round-trips through float, so a key like "0.10" becomes "0.1" and extra
                // precision beyond float is dropped.
                return flt.ToString(System.Globalization.CultureInfo.InvariantCulture);

            case XsdDouble:
                if (!TryParse(raw, System.Globalization.NumberStyles.Float, out var dbl) || !double.IsFinite(dbl))
                {
                    throw new InvalidOperationException(
                        $"Enumeration Type '{enumUri}' member '{memberName}' has atlas:enumKey " +
                        $"'{raw}', which is not a valid xsd:double — the key type this enum declares. " +
                        "Keys must be finite numbers.");
                }
                // The "R" format keeps enough digits that the stored string parses back to the
                // same double; "1.50" is stored as "1.5".
                return dbl.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

            case XsdBoolean:
                // Case-insensitive match on the two words; "TRUE" and "False" become "true" and
                // "false", and "1" or "0" throw.
                if (!string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase))
                    {
                        return "false";
                    }
                    throw new InvalidOperationException(
                        $"Enumeration Type '{enumUri}' member '{memberName}' has atlas:enumKey '{raw}', " +
                        "which is not a valid xsd:boolean — the key type this enum declares. Write " +
                        "'true' or 'false'; the numeric 1/0 lexical forms are deliberately not " +
                        "accepted, because the writer only ever emits the canonical pair (ADR 028 " +
                        "decision 8).");
                }
                return "true";

            default:
                // xsd:string keys, the only other supported type, are stored exactly as given, and
                // a null key becomes the empty string.
                return raw;
        }
    }

    /// <summary>
    /// Mints a member key's literal: xsd:string keys stay plain literals, every other key
    /// type carries its datatype.
    /// </summary>
    private ILiteralNode EnumKeyLiteral(string canonicalKey, string keyType)
    {
        if (keyType == "http://www.w3.org/2001/XMLSchema#string")
        {
            // A plain literal: xsd:string keys are never stored as typed literals.
            return _graph.CreateLiteralNode(canonicalKey);
        }

        return _graph.CreateLiteralNode(canonicalKey, new Uri(keyType));
    }

    /// <summary>
    /// An atlas:enumName must be a legal identifier: a letter or underscore, then letters,
    /// digits or underscores.
    /// </summary>
    private static bool IsLegalEnumMemberName(string name)
    {
        // Callers must pass a non-empty name; name[0] would throw on an empty string, which
        // AddEnumType rules out first.
        if (!char.IsLetter(name[0]) && name[0] != '_')
        {
            return false;
        }

        for (var i = 1; i < name.Length; i++)
        {
            // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
            if (!char.IsLetterOrDigit(name[i]) && name[i] != '_')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads a property's compound range spec. Extended ranges are written in TWO forms:
    ///
    /// <para><b>Compound-restriction form</b> — rdfs:range points DIRECTLY at a subject that
    /// is a subclass of atlas:CompoundPropertyType; its first compound superclass gives
    /// <c>BaseCompoundUri</c> and its field restrictions give the per-field
    /// <c>Restrictions</c>. A compound range with no compound superclass is itself the base,
    /// with no restrictions.</para>
    ///
    /// <para><b>Inline-intersection form</b> — rdfs:range points at a blank node whose
    /// owl:intersectionOf (an RDF list) holds the compound base and owl:Restriction blank
    /// nodes. An intersection with no compound member yields null.</para>
    /// </summary>
    public CompoundRangeSpec? GetCompoundRange(string propertyUri)
    {
        var property = _graph.GetUriNode(new Uri(propertyUri));
        if (property is null)
        {
            return null;
        }

        var rangePredicate = _graph.CreateUriNode(new Uri(RdfsRange));
        // Only the first rdfs:range is considered when a property carries several.
        var rangeObject = _graph.GetTriplesWithSubjectPredicate(property, rangePredicate)
            .Select(t => t.Object)
            .FirstOrDefault();
        if (rangeObject is null)
        {
            return null;
        }

        if (rangeObject is IUriNode rangeUri)
        {
            var rangeUriString = rangeUri.Uri.ToString();
            if (!IsSubClassOf(rangeUriString, "urn:atlas:vocab:CompoundPropertyType"))
            {
                return null;
            }

            // Compound-restriction form: the range subject is the restricted compound itself,
            // whose own rdfs:subClassOf names the base.
            var baseUri = GetDirectSuperClasses(rangeUriString)
                .FirstOrDefault(s => IsSubClassOf(s, "urn:atlas:vocab:CompoundPropertyType"));
            if (baseUri is not null)
            {
                var restrictions = ReadFieldRestrictions(
                    rangeUri, out var fieldEnumOverrides);
                return new CompoundRangeSpec(
                    baseUri, restrictions,
                    fieldEnumOverrides.Count > 0 ? fieldEnumOverrides : null);
            }

            // A compound range with no compound superclass is its own base.
            return new CompoundRangeSpec(rangeUriString, new Dictionary<string, string>(), null);
        }

        // Inline-intersection form: rdfs:range → blank node with owl:intersectionOf → RDF list
        // of the compound base and owl:Restriction conjuncts.
        if (rangeObject is IBlankNode rangeBlank)
        {
            var intersectionPredicate = _graph.CreateUriNode(new Uri(OwlIntersectionOf));
            var cons = _graph.GetTriplesWithSubjectPredicate(rangeBlank, intersectionPredicate)
                .Select(t => t.Object)
                .FirstOrDefault();
            if (cons is null)
            {
                return null;
            }

            string? compoundMember = null;
            var restrictions = new Dictionary<string, string>(StringComparer.Ordinal);
            var enumOverrides = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var member in TraverseRdfListNodes(cons))
            {
                // A list entry that is a compound class becomes the base; if several are present
                // the last one wins.
                if (member is IUriNode memberUri
                    && IsSubClassOf(memberUri.Uri.ToString(), "urn:atlas:vocab:CompoundPropertyType"))
                {
                    compoundMember = memberUri.Uri.ToString();
                }
                else if (member is IBlankNode restriction)
                {
                    // Every blank conjunct is read as a field restriction, with an empty prefix
                    // because it sits directly under the intersection.
                    CollectRestriction(restriction, string.Empty, restrictions, enumOverrides);
                }
            }

            if (compoundMember is not null)
            {
                return new CompoundRangeSpec(
                    compoundMember, restrictions,
                    enumOverrides.Count > 0 ? enumOverrides : null);
            }

            // An intersection with restrictions but no compound class is not a compound range and
            // yields null.
            return null;
        }

        return null;
    }

    /// <summary>
    /// Answers the range of a compound's field, found by local name on the compound itself or,
    /// failing that, up its compound superclass chain.
    /// </summary>
    public IEnumerable<string> GetCompoundFieldRange(string baseCompoundUri, string fieldName)
    {
        // The visiting set is fresh for each lookup so the cycle guard covers only this one walk
        // up the chain.
        var fieldUri = FindCompoundFieldProperty(
            baseCompoundUri, fieldName, new HashSet<string>(StringComparer.Ordinal));
        if (fieldUri is null)
        {
            return Enumerable.Empty<string>();
        }

        // A range union, when present, wins over the single rdfs:range on the field property.
        var rangeUnion = GetPropertyRangeUnion(fieldUri).ToList();
        if (rangeUnion.Count > 0)
        {
            return rangeUnion;
        }

        var fieldProperty = GetPropertyCore(fieldUri);
        if (!string.IsNullOrEmpty(fieldProperty?.Range))
        {
            return new[] { fieldProperty!.Range };
        }

        return Enumerable.Empty<string>();
    }

    /// <summary>
    /// Finds a compound's field property by local name, walking compound superclasses.
    /// Cycle-guarded.
    /// </summary>
    private string? FindCompoundFieldProperty(string compoundUri, string fieldName, HashSet<string> visiting)
    {
        // A compound seen before on this walk ends it with null, so a cyclic subclass chain cannot
        // recurse forever.
        if (!visiting.Add(compoundUri))
        {
            return null;
        }

        // Fields are matched by local name only, so a field declared on the compound itself hides
        // a same-named field on a superclass.
        var ownField = GetOwnCompoundFieldUris(compoundUri)
            .FirstOrDefault(u => LocalName(u) == fieldName);
        if (ownField is not null)
        {
            return ownField;
        }

        var superUri = GetDirectSuperClasses(compoundUri)
            .FirstOrDefault(s => s != compoundUri
                && s != "urn:atlas:vocab:CompoundPropertyType"
                && IsSubClassOf(s, "urn:atlas:vocab:CompoundPropertyType"));
        if (superUri is null)
        {
            return null;
        }

        return FindCompoundFieldProperty(superUri, fieldName, visiting);
    }

    /// <summary>
    /// True iff the property's rdfs:range is a blank node carrying owl:intersectionOf.
    /// </summary>
    public bool HasInlineIntersectionRange(string propertyUri)
    {
        var property = _graph.GetUriNode(new Uri(propertyUri));
        if (property is null)
        {
            return false;
        }

        var rangePredicate = _graph.CreateUriNode(new Uri(RdfsRange));
        var rangeObject = _graph.GetTriplesWithSubjectPredicate(property, rangePredicate)
            .Select(t => t.Object)
            .FirstOrDefault();
        if (rangeObject is not IBlankNode rangeBlank)
        {
            return false;
        }

        var intersectionPredicate = _graph.CreateUriNode(new Uri(OwlIntersectionOf));
        return _graph.GetTriplesWithSubjectPredicate(rangeBlank, intersectionPredicate).Any();
    }

    public IEnumerable<OutputFieldLinksToInputFieldDefinition> GetOutputFieldLinksToInputFieldEdges()
    {
        foreach (var edgeUri in GetAllSubClassUris("urn:atlas:vocab:OutputFieldLinksToInputField"))
        {
            var sourceField = GetUriValue(edgeUri, "urn:atlas:vocab:sourceField");
            var targetField = GetUriValue(edgeUri, "urn:atlas:vocab:targetField");
            // Edges missing either endpoint are skipped silently rather than failing the whole
            // enumeration.
            if (string.IsNullOrEmpty(sourceField) || string.IsNullOrEmpty(targetField))
            {
                continue;
            }

            var parameter = GetUriValue(edgeUri, "urn:atlas:vocab:Parameter");
            if (string.IsNullOrEmpty(parameter))
            {
                continue;
            }

            // The function URI is everything before the last "/param/" in the parameter URI, for
            // example "urn:f/param/x" gives "urn:f".
            var paramIndex = parameter.LastIndexOf("/param/", StringComparison.Ordinal);
            if (paramIndex < 0)
            {
                continue;
            }

            var functionUri = parameter.Substring(0, paramIndex);
            if (string.IsNullOrEmpty(functionUri))
            {
                continue;
            }

            // Without an explicit predicate on the parameter, the parameter URI itself is used as
            // the predicate.
            var predicate = GetUriValue(parameter, "https://w3id.org/function/ontology#predicate") ?? parameter;
            if (string.IsNullOrEmpty(predicate))
            {
                continue;
            }

            var anchorValue = GetLiteralValue(edgeUri, "urn:atlas:vocab:contributesToNormalizationAnchor");
            // Missing or unparsable values count as false; bool.TryParse accepts "true" in any
            // case.
            var contributesToAnchor = bool.TryParse(anchorValue, out var parsed) && parsed;

            yield return new OutputFieldLinksToInputFieldDefinition(
                functionUri,
                LocalName(sourceField),
                predicate,
                LocalName(targetField),
                contributesToAnchor);
        }
    }

    /// <summary>
    /// Starts the cycle-guard set fresh for each top-level build.
    /// </summary>
    private CompoundPropertyType BuildCompoundType(
        string subjectUri,
        IReadOnlyDictionary<string, PropertyDefinition>? propLookup = null) =>
        BuildCompoundType(subjectUri, new HashSet<string>(StringComparer.Ordinal), propLookup);
}
