using Selravo.Atlas.Infrastructure.Persistence.Models;
using VDS.RDF;

namespace Selravo.Atlas.Infrastructure.Persistence;

public partial class OntologyStore : IOntologyStore
{
    /// <summary>
    /// The field properties a compound DECLARES on its own restriction blanks — not
    /// inherited. Returned in authored order (atlas:fieldSequence) where one exists,
    /// otherwise in document order.
    /// </summary>
    private System.Collections.Generic.List<string> GetOwnCompoundFieldUris(string compoundUri)
    {
        var classNode = _graph.GetUriNode(new Uri(compoundUri));
        // An unknown class has no fields, which gives an empty list rather than an error.
        if (classNode == null) return new();
        
        var rdfsSubClassOf = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        var onPropertyPred = _graph.CreateUriNode(new Uri(OwlOnProperty));
        var minCardPred = _graph.CreateUriNode(new Uri(OwlCardinality));

        // 1) Discover the compound's OWN field properties by walking its restriction blanks.
        var declared = new System.Collections.Generic.List<string>();
        var restrictions = _graph.GetTriplesWithSubjectPredicate(classNode, rdfsSubClassOf)
            .Select(t => t.Object)
            .OfType<IBlankNode>();
        foreach (var restriction in restrictions)
        {
            // Only restrictions carrying owl:cardinality declare a field property.
            var hasMinCard = _graph.GetTriplesWithSubjectPredicate(restriction, minCardPred).Any();
            if (hasMinCard)
            {
                var prop = _graph.GetTriplesWithSubjectPredicate(restriction, onPropertyPred)
                    .Select(t => t.Object)
                    .OfType<IUriNode>()
                    .FirstOrDefault();

                if (prop is IUriNode uriNode)
                {
                    var propUri = uriNode.Uri.ToString();
                    // Ordinal de-duplication, because several restriction blanks may name the same
                    // property.
                    if (!declared.Contains(propUri, StringComparer.Ordinal))
                    {
                        declared.Add(propUri);
                    }
                }
            }
        }

        // 2) Authored order, if any.
        var seqPred = _graph.CreateUriNode(new Uri("urn:atlas:vocab:fieldSequence"));
        var sequence = _graph.GetTriplesWithSubjectPredicate(classNode, seqPred)
            .Select(t => t.Object)
            .SelectMany(TraverseRdfList)
            .ToList();

        // Unlisted fields (declared fields missing from the sequence) append in declared
        // order — a partial list must not hide a field.
        return sequence.Where(u => declared.Contains(u, StringComparer.Ordinal))
            .Concat(declared.Where(u => !sequence.Contains(u, StringComparer.Ordinal)))
            .ToList();
    }

    /// <summary>
    /// A compound's EFFECTIVE field properties: its declared base's chain first, then its
    /// own.
    /// </summary>
    private IEnumerable<string> GetCompoundFieldPropertyUris(string compoundUri)
    {
        return GetCompoundFieldPropertyUris(compoundUri, new HashSet<string>(StringComparer.Ordinal));
    }

    private IEnumerable<string> GetCompoundFieldPropertyUris(string compoundUri,
        HashSet<string> visiting)
    {
        // Cycle guard: a base cycle already in the store yields nothing further.
        if (!visiting.Add(compoundUri)) yield break;

        var own = GetOwnCompoundFieldUris(compoundUri);

        // Its DECLARED base, if any: the first direct superclass that is itself a compound.
        var baseCompound = GetDirectSuperClasses(compoundUri)
            .FirstOrDefault(s => s != compoundUri
                && s != "urn:atlas:vocab:CompoundPropertyType"
                && IsSubClassOf(s, "urn:atlas:vocab:CompoundPropertyType"));
        if (baseCompound != null)
        {
            // An own field overriding a base field name is not returned twice.
            var ownNames = own.Select(LocalName).ToHashSet(StringComparer.Ordinal);
            foreach (var inherited in GetCompoundFieldPropertyUris(baseCompound, visiting))
            {
                // Overrides match by local name, not full URI. An own field with the same local
                // name as an inherited one replaces it, even when the two live in different
                // namespaces.
                if (!ownNames.Contains(LocalName(inherited))) yield return inherited;
            }
        }

        // Inherited fields come first and own fields last, so a base's field order is kept ahead
        // of the derived compound's fields.
        foreach (var field in own) yield return field;
    }



    /// <summary>Compounds that carry <paramref name="propertyUri"/> as one of their own fields.</summary>
    private IEnumerable<string> GetCompoundsLinkingFieldProperty(string propertyUri)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var compound in GetAllSubClassUris("urn:atlas:vocab:CompoundPropertyType"))
        {
            // Only own fields are checked. A compound that merely inherits the property from its
            // base is not listed.
            if (!GetOwnCompoundFieldUris(compound).Contains(propertyUri, StringComparer.Ordinal)) continue;
            if (seen.Add(compound)) yield return compound;
        }
    }

    /// <summary>
    /// Enum bindings at the property level: a flat enum binding must agree with the
    /// property's range, and every field enum binding needs a pinned field type that
    /// agrees with the Enumeration Type's key type.
    /// </summary>
    private void ValidateEnumBindings(PropertyDefinition property)
    {
        var pin = property.CompoundRange;
        var hasTypePins = pin?.FieldTypeOverrides is { Count: > 0 };
        // A compound pin counts as a restriction only when it pins at least one field type. A pin
        // carrying only enum bindings is treated as absent.
        var restriction = hasTypePins ? pin : null;


        if (!string.IsNullOrEmpty(property.EnumType))
        {
            // A flat enum and field pins cannot coexist. The flat triple would not say which field
            // it types.
            if (restriction != null)
            {
                throw new InvalidOperationException(
                    $"Property '{property.Uri}' carries a flat atlas:enumType AND a compound field pin. " +
                    $"A compound-ranged property binds its enum per FIELD (on that field's own owl:Restriction), " +
                    $"because a property-level triple cannot say which field it types (ADR 030 decision 7). " +
                    $"Use fieldEnumOverrides instead.");
            }

            var enumType = GetEnumType(property.EnumType)
                ?? throw new InvalidOperationException(
                    $"Property '{property.Uri}' binds atlas:enumType '{property.EnumType}', which is " +
                    $"not a known Enumeration Type (a class marked rdfs:subClassOf atlas:EnumerationType). " +
                    "Define the Enumeration Type first.");

            // A missing range expands to an empty string. That can match only an enum whose key
            // type is also empty.
            var keyType = ExpandCurie(property.Range ?? string.Empty);
            if (!string.Equals(keyType, enumType.KeyType, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Property '{property.Uri}' binds Enumeration Type '{property.EnumType}', whose " +
                    $"atlas:enumKeyType is '{enumType.KeyType}', but the property's rdfs:range is " +
                    $"'{(string.IsNullOrEmpty(keyType) ? "(none)" : keyType)}'. An enum annotates the " +
                    $"range it is bound to; it does not replace it, so the two must agree (ADR 030).");
            }
        }

        var fieldEnums = property.CompoundRange?.FieldEnumOverrides;
        // No field enum bindings means nothing further to check.
        if (fieldEnums == null || fieldEnums.Count == 0) return;

        if (restriction == null)
        {
            throw new InvalidOperationException(
                $"Property '{property.Uri}' declares field enum bindings but no compound field pins. An " +
                "enum-bound field carries its atlas:enumType as an EXTRA triple on the SAME owl:Restriction " +
                "that carries the field's owl:allValuesFrom filler, so there is no restriction to hang it " +
                "on without a type pin (ADR 030 decision 7).");
        }

        // The restriction is non-null here, so its FieldTypeOverrides supply the pinned type for
        // each bound field.
        ValidateFieldEnumBindings($"Property '{property.Uri}'", restriction.FieldTypeOverrides, fieldEnums);
    }

    private void ValidateFieldEnumBindings(
        string subject,
        IReadOnlyDictionary<string, string> typeOverrides,
        IReadOnlyDictionary<string, string> fieldEnums)
    {
        foreach (var (fieldLocalName, enumTypeUri) in fieldEnums)
        {
            var enumType = GetEnumType(enumTypeUri)
                ?? throw new InvalidOperationException(
                    $"{subject} pins field '{fieldLocalName}' to atlas:enumType " +
                    $"'{enumTypeUri}', which is not a known Enumeration Type (a class marked " +
                    "rdfs:subClassOf atlas:EnumerationType). Define the Enumeration Type first.");

            // Every enum-bound field needs its own type pin, because the enum triple lives on that
            // field's restriction.
            if (!typeOverrides.TryGetValue(fieldLocalName, out var fieldType))
            {
                throw new InvalidOperationException(
                    $"{subject} binds field '{fieldLocalName}' to Enumeration Type " +
                    $"'{enumTypeUri}' without pinning that field's type. The binding is a non-filler " +
                    "triple on the field's own narrowing restriction, so the field must also carry a " +
                    $"scalar type pin — here, '{enumType.KeyType}' (ADR 030 decision 7).");
            }

            var pinned = ExpandCurie(fieldType);
            // Both sides are compared in expanded form, so a CURIE pin and a full-URI key type of
            // the same value agree.
            if (!string.Equals(pinned, enumType.KeyType, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"{subject} pins field '{fieldLocalName}' to '{pinned}' but binds " +
                    $"it to Enumeration Type '{enumTypeUri}', whose atlas:enumKeyType is " +
                    $"'{enumType.KeyType}'. The owl:allValuesFrom filler and the enum's key type must " +
                    "agree — the enum annotates that filler, it does not replace it (ADR 030).");
            }
        }
    }

    /// <summary>
    /// A pin narrowing is a restriction that declares owl:allValuesFrom, carries no
    /// cardinality, and is on a property other than :source/:target.
    /// </summary>
    private bool IsPinRestriction(INode restriction)
    {
        var existCurie = _graph.CreateUriNode(new Uri(OwlAllValuesFrom));
        if (!_graph.GetTriplesWithSubjectPredicate(restriction, existCurie).Any()) return false;
        // A restriction with owl:minCardinality is not a pin.
        var minCard = _graph.CreateUriNode(new Uri(OwlMinCardinality));
        // Restrictions carrying any cardinality declare compound fields or required properties,
        // not narrowings. Both forms are excluded.
        if (_graph.GetTriplesWithSubjectPredicate(restriction, minCard).Any()) return false;
        // Nor is one with owl:cardinality.
        var exactCard = _graph.CreateUriNode(new Uri(OwlCardinality));
        if (_graph.GetTriplesWithSubjectPredicate(restriction, exactCard).Any()) return false;

        var onPropertyPred = _graph.CreateUriNode(new Uri(OwlOnProperty));
        var propName = _graph.GetTriplesWithSubjectPredicate(restriction, onPropertyPred)
            .Select(t => t.Object).OfType<IUriNode>().FirstOrDefault();
        // A restriction with no URI property cannot be keyed, so it is not a pin.
        if (propName == null) return false;

        var localName = propName.Uri.ToString();
        // Source and Target restrictions are excluded by full URI, so they never appear as pins.
        return !string.Equals(localName, "urn:atlas:vocab:Source", StringComparison.Ordinal)
            && !string.Equals(localName, "urn:atlas:vocab:Target", StringComparison.Ordinal);
    }

    /// <summary>
    /// The pin restrictions a class EXPLICITLY declares as its rdfs:subClassOf targets,
    /// in insertion order.
    /// </summary>
    /// <param name="propertyUri">When given, only pins on this property.
    /// When null, every pin on the class.</param>
    private List<(IBlankNode Restriction, string PropertyUri)> FindPinBlanks(string classUri, string? propertyUri = null)
    {
        var pins = new List<(IBlankNode, string)>();
        if (string.IsNullOrEmpty(classUri)) return pins;

        var classNode = _graph.GetUriNode(new Uri(classUri));
        if (classNode == null) return pins;

        var rdfsSubClassOf = _graph.CreateUriNode(new Uri(RdfsSubClassOf));
        var rdfType = _graph.CreateUriNode(new Uri(RdfType));
        var owlRestrictionNode = _graph.CreateUriNode(new Uri(OwlRestriction));
        var onPropertyPred = _graph.CreateUriNode(new Uri(OwlOnProperty));

        foreach (var triple in _graph.GetTriplesWithSubjectPredicate(classNode, rdfsSubClassOf))
        {
            // Only blank-node superclasses can be restrictions. Named superclasses are skipped
            // here and handled by the class walk.
            if (triple.Object is not IBlankNode restrictionNode) continue;
            if (!_graph.GetTriplesWithSubjectPredicate(restrictionNode, rdfType)
                    .Any(t => t.Object.Equals(owlRestrictionNode))) continue;
            if (!IsPinRestriction(restrictionNode)) continue;

            var propTriples = _graph.GetTriplesWithSubjectPredicate(restrictionNode, onPropertyPred);
            var currentPropUri = propTriples.Select(t => t.Object).OfType<IUriNode>().First().Uri.ToString();
            if (propertyUri != null && !string.Equals(currentPropUri, propertyUri, StringComparison.Ordinal)) continue;

            pins.Add((restrictionNode, currentPropUri));
        }

        return pins;
    }

    /// <summary>
    /// The narrowings <paramref name="classUri"/> declares itself. Compounds have none.
    /// </summary>
    public IReadOnlyList<PropertyPin> GetDeclaredPropertyPins(string classUri)
    {
        if (string.IsNullOrEmpty(classUri)) return Array.Empty<PropertyPin>();
        // Compounds never carry narrowings, so the result is empty without reading the graph.
        if (IsSubClassOf(classUri, "urn:atlas:vocab:CompoundPropertyType")) return Array.Empty<PropertyPin>();

        return ReadDeclaredPinsRaw(classUri);
    }

    /// <summary>
    /// A class's authored narrowings plus every narrowing INHERITED up its subClassOf graph.
    /// Compounds have no pins — an empty set, NOT an error.
    /// </summary>
    public IReadOnlyList<PropertyPin> GetEffectivePropertyPins(string classUri)
    {
        if (string.IsNullOrEmpty(classUri)) return Array.Empty<PropertyPin>();
        // Same rule as for declared pins: an empty set, not an exception, so callers need no
        // compound check.
        if (IsSubClassOf(classUri, "urn:atlas:vocab:CompoundPropertyType")) return Array.Empty<PropertyPin>();

        return ReadEffectivePinsRaw(classUri);
    }

    /// <summary>
    /// Breadth-first walk up <c>rdfs:subClassOf</c>, reading each class's declared pins
    /// once. The nearest class that narrows a (property, field) key claims it; farther
    /// ancestors contribute only keys nobody nearer has claimed.
    /// </summary>
    private List<PropertyPin> ReadEffectivePinsRaw(string classUri)
    {
        var resolved = new List<PropertyPin>();
        // (property, field) keys already claimed by a more derived class.
        var claimed = new HashSet<(string PropertyUri, string FieldKey)>();
        // The start class is marked visited before the walk, so a subClassOf cycle that leads back
        // to it stops here instead of looping.
        var visited = new HashSet<string>(StringComparer.Ordinal) { classUri };
        var queue = new Queue<string>();
        queue.Enqueue(classUri);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // Every narrowing restriction this class EXPLICITLY declares.
            var declared = ReadDeclaredPinsRaw(current);
            foreach (var pin in declared)
            {
                // Field keys this narrowing may contribute: its own, minus any
                // (property, field) key a MORE DERIVED class already resolved.
                var keysToContribute = new SortedDictionary<string, string>(StringComparer.Ordinal);
                foreach (var (fieldLocalName, fieldType) in pin.FieldTypeOverrides)
                {
                    if (!claimed.Contains((pin.PropertyUri, fieldLocalName))) keysToContribute[fieldLocalName] = fieldType;
                }
                // Every field of this narrowing is already claimed by a nearer class, so it
                // contributes nothing and no empty pin is emitted.
                if (keysToContribute.Count == 0) continue;

                // Enum bindings travel with the fields they type.
                SortedDictionary<string, string>? fieldEnums = null;
                if (pin.FieldEnumOverrides != null)
                {
                    foreach (var (fieldLocalName, enumTypeUri) in pin.FieldEnumOverrides)
                    {
                        // An enum binding is dropped when its field was claimed nearer. Otherwise
                        // an ancestor's enum could attach to a descendant's different field type.
                        if (!keysToContribute.ContainsKey(fieldLocalName)) continue;
                        (fieldEnums ??= new SortedDictionary<string, string>(StringComparer.Ordinal))[fieldLocalName] = enumTypeUri;
                    }
                }

                // The emitted pin records the class that actually declared it, not the class being
                // resolved.
                resolved.Add(new PropertyPin(pin.PropertyUri, current, keysToContribute, fieldEnums));
            }

            // Field keys this class's narrowings reserve, whether or not anything was
            // contributed: the NEAREST claim wins outright.
            foreach (var pin in declared)
            {
                foreach (var key in pin.FieldTypeOverrides.Keys)
                    claimed.Add((pin.PropertyUri, key));
            }

            // Breadth-first order means every class at distance n is read before any at distance
            // n+1. Among two superclasses at the same distance, the one dequeued first claims a
            // shared key.
            foreach (var superClassUri in GetAssertedSuperClassUris(current))
            {
                if (visited.Add(superClassUri)) queue.Enqueue(superClassUri);
            }
        }

        return resolved;
    }


    /// <summary>
    /// Pin narrowings a class EXPLICITLY declares, grouped per property. A direct pin is
    /// keyed by the empty field name; a compound-field pin by the field's local name.
    /// </summary>
    private List<PropertyPin> ReadDeclaredPinsRaw(string classUri)
    {
        var pinBlanks = FindPinBlanks(classUri);
        if (pinBlanks.Count == 0) return new List<PropertyPin>();

        var allValues = _graph.CreateUriNode(new Uri(OwlAllValuesFrom));
        var enumTypePred = _graph.CreateUriNode(new Uri("urn:atlas:vocab:enumType"));

        // Type and enum bindings keyed by property URI.
        var byProperty = new SortedDictionary<string, (SortedDictionary<string, string> Types, SortedDictionary<string, string> Enums)>(StringComparer.Ordinal);
        foreach (var (restrictionNode, normalizedProp) in pinBlanks)
        {
            // Several restriction blanks for the same property merge into one accumulator, which
            // yields a single pin per property.
            if (!byProperty.TryGetValue(normalizedProp, out var acc))
                byProperty[normalizedProp] = acc = (
                    new SortedDictionary<string, string>(StringComparer.Ordinal),
                    new SortedDictionary<string, string>(StringComparer.Ordinal));

            var fillerNode = _graph.GetTriplesWithSubjectPredicate(restrictionNode, allValues)
                .Select(t => t.Object).FirstOrDefault();

            // Direct pin: a later triple for this property replaces an earlier one.
            if (fillerNode is IUriNode directUri)
            {
                // A direct pin uses the empty field key, which is what GetEffectiveScalarRange
                // looks up.
                acc.Types[string.Empty] = directUri.Uri.ToString();
                var directEnum = _graph.GetTriplesWithSubjectPredicate(restrictionNode, enumTypePred)
                    .Select(t => t.Object).OfType<IUriNode>().FirstOrDefault();
                if (directEnum != null) acc.Enums[string.Empty] = directEnum.Uri.ToString();
            }
            // Compound-field pin: the filler is a restriction naming the pinned fields.
            else if (fillerNode is IBlankNode fillerNode_)
            {
                var inlineOverrides = new Dictionary<string, string>(StringComparer.Ordinal);
                var inlineEnums = new Dictionary<string, string>(StringComparer.Ordinal);
                // A compound-field pin's filler is itself a restriction. Its per-field types and
                // enums are collected into the same accumulator, and a later blank overwrites an
                // earlier one for the same field.
                CollectRestriction(fillerNode_, string.Empty, inlineOverrides, inlineEnums);
                foreach (var (localName, typeUri) in inlineOverrides) acc.Types[localName] = typeUri;
                foreach (var (localName, enumUri) in inlineEnums) acc.Enums[localName] = enumUri;
            }
        }

        var pins = new List<PropertyPin>();
        foreach (var (propUri, (types, enums)) in byProperty)
        {
            // A property with no resolvable filler yields no pin.
            if (types.Count == 0) continue;
            // A null enum map rather than an empty one keeps pins comparable with those built
            // elsewhere that omit enums.
            pins.Add(new PropertyPin(propUri, classUri,
                types, enums.Count > 0 ? enums : null));
        }

        return pins;
    }

    /// <summary>
    /// The compound range of <paramref name="propertyUri"/> as seen from
    /// <paramref name="classUri"/>: the class's effective field pins, overlaid by the
    /// property's own field pins and enum bindings.
    /// </summary>
    public CompoundRangeSpec? GetEffectiveCompoundRange(string classUri, string propertyUri)
    {
        var declaredRange = GetCompoundRange(propertyUri);
        if (declaredRange == null) return null;

        var fieldTypes = new Dictionary<string, string>(StringComparer.Ordinal);
        var fieldEnums = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pin in GetEffectivePropertyPins(classUri))
        {
            if (!string.Equals(pin.PropertyUri, propertyUri, StringComparison.Ordinal)) continue;

            foreach (var (fieldLocalName, fieldType) in pin.FieldTypeOverrides)
            {
                // The empty key is a direct scalar pin on the property, not a compound field, so
                // it has no place in a compound range.
                if (fieldLocalName.Length == 0) continue;

                fieldTypes[fieldLocalName] = fieldType;
                if (pin.FieldEnumOverrides != null
                    && pin.FieldEnumOverrides.TryGetValue(fieldLocalName, out var enumTypeUri))
                {
                    fieldEnums[fieldLocalName] = enumTypeUri;
                }
            }
        }

        // The property's own field pins are laid over the class's inherited ones. Any enum
        // inherited for that field is removed because it annotated the old type. For example, a
        // class pin of unit→string with enum E, followed by a property pin of unit→int, leaves
        // unit→int with no enum unless the step below rebinds it.
        foreach (var (fieldLocalName, fieldType) in declaredRange.FieldTypeOverrides)
        {
            fieldTypes[fieldLocalName] = fieldType;
            fieldEnums.Remove(fieldLocalName);
        }

        // The property's own enum bindings are applied last, after the removals above, so they
        // always survive.
        if (declaredRange.FieldEnumOverrides != null)
        {
            foreach (var (fieldLocalName, enumTypeUri) in declaredRange.FieldEnumOverrides)
                fieldEnums[fieldLocalName] = enumTypeUri;
        }

        return new CompoundRangeSpec(declaredRange.BaseCompoundUri, fieldTypes,
            fieldEnums.Count > 0 ? fieldEnums : null);
    }

    /// <summary>
    /// The scalar type <paramref name="classUri"/> pins <paramref name="propertyUri"/> to,
    /// directly or by inheritance; null when there is none.
    /// </summary>
    public string? GetEffectiveScalarRange(string classUri, string propertyUri)
    {
        foreach (var pin in GetEffectivePropertyPins(classUri))
        {
            if (string.Equals(pin.PropertyUri, propertyUri, StringComparison.Ordinal)
                && pin.FieldTypeOverrides.TryGetValue(string.Empty, out var scalarType))
            {
                // The list is ordered nearest class first, so the first matching scalar pin is the
                // one that wins. Because of the claim rule, no farther pin can exist for the same
                // empty key anyway.
                return scalarType;
            }
        }

        return null;
    }

    /// <summary>
    /// Replaces every pin <paramref name="classUri"/> declares with <paramref name="pins"/>.
    /// Nothing is written when the normalized set equals what is already declared.
    /// </summary>
    public void SetPropertyPins(string classUri, IReadOnlyList<PropertyPin> pins)
    {
        // A null list is treated as empty, which makes the call retract every pin the class
        // declares.
        var normalized = NormalizePins(classUri, pins ?? Array.Empty<PropertyPin>());
        foreach (var pin in normalized)
        {
            // Every pin is validated before anything is retracted. A failing pin therefore leaves
            // the stored pins unchanged.
            ValidatePinForWrite(classUri, pin);
        }

        var existing = ReadDeclaredPinsRaw(classUri);
        // An unchanged set returns early. No restrictions are rewritten and the store is not
        // marked dirty.
        if (PinsEqual(existing, normalized)) return;

        // A null property retracts pins on every property, so the class ends up with exactly the
        // normalized set.
        RetractPinRestrictions(classUri, null);
        foreach (var pin in normalized)
        {
            AssertPinRestriction(classUri, pin);
        }

        MarkDirty();
    }

    /// <summary>Removes the pins <paramref name="classUri"/> declares on <paramref name="propertyUri"/>.</summary>
    public void RemovePropertyPins(string classUri, string propertyUri)
    {
        // The property is expanded first, so a CURIE and a full URI remove the same pins.
        RetractPinRestrictions(classUri, ExpandCurie(propertyUri));
        MarkDirty();
    }
}
