using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Pure URN-resolution helpers shared by the type/instance write handlers
/// (unified range union, config default<c>Value</c>s). No registration — these
/// resolve existing ontology entities by URI or localName within a scope.
/// </summary>
internal static class PropertyWriteResolver
{
    /// <summary>
    /// Full XML Schema namespace; an "xsd:" prefixed term is expanded onto it so both spellings
    /// compare equal in a union.
    /// </summary>
    private const string Xsd = "http://www.w3.org/2001/XMLSchema#";
    private const string XsdPrefix = "xsd:";

    /// <summary>
    /// Build the <see cref="CompoundRangeSpec"/> that a class-level default config's
    /// <c>fieldTypeOverrides</c> imply for the open range declare, or null when the config
    /// does not override the inherited compound's shape (no fieldTypeOverrides). The declared
    /// range (<paramref name="rangeLocalName"/>) may be any compound in the chain — the
    /// inherited compound the config keys against, or a local compound that re-extends it
    /// (which the overrides also target) — so it is expanded to its URI as-is and the overrides
    /// keyed off it. A range that is blank or names no known compound yields null. The optional
    /// <paramref name="fieldEnumOverrides"/> are carried through and localName-resolved to an
    /// enumeration URI when they name an enumeration.
    /// </summary>
    public static CompoundRangeSpec? BuildCompoundRange(
        IOntologyStore ontology, string scope, string? rangeLocalName,
        IReadOnlyDictionary<string, string>? fieldTypeOverrides,
        IReadOnlyDictionary<string, string>? fieldEnumOverrides = null)
    {
        // No overrides means the config keeps the inherited compound's shape, so no range spec is
        // built even when a range is named.
        if (fieldTypeOverrides is null || fieldTypeOverrides.Count == 0) return null;
        if (string.IsNullOrEmpty(rangeLocalName)) return null;
        // The range may be any compound in the chain, so it is resolved as written rather than
        // walked up to the inherited one.
        var rangeUri = ResolveCompoundUri(ontology, scope, rangeLocalName);
        if (rangeUri is null) return null;
        // An override value that names no enumeration is kept verbatim, since it is a raw data
        // type rather than an enumeration reference.
        Dictionary<string, string>? enums = fieldEnumOverrides is { Count: > 0 }
            ? fieldEnumOverrides.ToDictionary(kvp => kvp.Key, kvp => ResolveEnumUri(ontology, scope, kvp.Value) ?? kvp.Value, StringComparer.Ordinal)
            : null;
        return new CompoundRangeSpec(rangeUri, fieldTypeOverrides, enums);
    }

    /// <summary>
    /// Bare-name-first enumeration lookup, accepting a full URI or a localName. The
    /// scope-qualified name is tried first, then any enumeration with the same localName.
    /// Returns the enumeration's URI, or null when the reference names no known enumeration
    /// (a raw data type).
    /// </summary>
    public static string? ResolveEnumUri(IOntologyStore ontology, string scope, string? reference)
    {
        // Blank or whitespace input means no enumeration, which callers treat as a raw data type.
        if (string.IsNullOrWhiteSpace(reference)) return null;
        var trimmed = reference.Trim();
        // Already-qualified references are returned without checking the catalogue, so an unknown
        // full URI still passes through.
        if (trimmed.StartsWith("urn:") || trimmed.StartsWith("http://") || trimmed.StartsWith("https://"))
            return trimmed;
        var enums = ontology.GetEnumTypes().Select(e => e.Uri).ToList();
        var name = UrnHelper.BuildUri(scope, trimmed);
        // The scope-qualified name wins; only on a miss does any enumeration with the same
        // localName match, the first in catalogue order.
        if (enums.Contains(name, StringComparer.Ordinal)) return name;
        return enums.FirstOrDefault(u => UrnHelper.ExtractLocalName(u) == trimmed);
    }

    /// <summary>
    /// Translate the unified declare's union terms (data types) into the URI array
    /// declareExactCollection expects, or null when the union is empty or carries a term that
    /// is not an xsd data type.
    /// </summary>
    public static IReadOnlyList<string>? BuildUnionRange(IReadOnlyList<string> rangeUnion)
    {
        // Null and empty both yield null, so the caller declares no union range.
        if (rangeUnion is null || rangeUnion.Count == 0) return null;
        var result = new List<string>();
        foreach (var term in rangeUnion)
        {
            // Blank terms are skipped, not rejected; a union holding only blanks still ends as
            // null.
            if (string.IsNullOrWhiteSpace(term)) continue;
            var trimmed = term.Trim();
            // One non-xsd term invalidates the whole union; a partial list is never returned.
            if (!trimmed.StartsWith(XsdPrefix, StringComparison.Ordinal) &&
                !trimmed.StartsWith(Xsd, StringComparison.Ordinal)) return null;
            var expanded = ExpandXsd(trimmed);
            // Duplicates are dropped after expansion, so "xsd:string" and the full string URI
            // count once, keeping first-seen order.
            if (!result.Contains(expanded)) result.Add(expanded);
        }
        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Example: "xsd:int" becomes the schema namespace plus "int"; a value already in full form is
    /// returned unchanged.
    /// </summary>
    private static string ExpandXsd(string value) =>
        value.StartsWith(XsdPrefix, StringComparison.Ordinal)
            ? Xsd + value[XsdPrefix.Length..]
            : value;

    // Bare-name-first, uniform with enums and properties: the declared range is resolved by its
    // bare localName (expanded to the current scope) against the compound catalogue, preferring
    // the current scope. A range carried as a full URI or URN is matched as-is.
    private static string? ResolveCompoundUri(IOntologyStore ontology, string scope, string rangeLocalName)
    {
        if (rangeLocalName.StartsWith("urn:") || rangeLocalName.StartsWith("http://") || rangeLocalName.StartsWith("https://"))
            return rangeLocalName;

        var unionUris = ontology.GetCompoundTypes().Select(c => c.Uri).ToList();
        var name = UrnHelper.BuildUri(scope, rangeLocalName);
        // Unlike the enumeration lookup, an unmatched compound yields null rather than a
        // scope-qualified URI, which makes the range spec null.
        if (unionUris.Contains(name)) return name;
        return unionUris.FirstOrDefault(u => UrnHelper.ExtractLocalName(u) == rangeLocalName);
    }

    /// <summary>
    /// Resolve a declared <c>subPropertyOf</c> super-property's localName to its URI within
    /// <paramref name="scope"/>, or null when none is declared. An already-resolved (URI/URN)
    /// value is returned as-is; otherwise the name is expanded to the current scope and, when not
    /// present, matched bare against the property catalogue. An unmatched name still yields the
    /// scope-qualified URI.
    /// </summary>
    public static string? ResolveSubPropertyOf(IOntologyStore ontology, string scope, string? localName)
    {
        if (string.IsNullOrEmpty(localName)) return null;
        if (localName.StartsWith("urn:") || localName.StartsWith("http://") || localName.StartsWith("https://"))
            return localName;

        var propertyUris = ontology.GetProperties().Select(p => p.Uri).ToList();
        var name = UrnHelper.BuildUri(scope, localName);
        if (propertyUris.Contains(name)) return name;
        // An unmatched name still gets a scope-qualified URI, so a super-property declared later
        // in the same batch can resolve.
        return propertyUris.FirstOrDefault(u => UrnHelper.ExtractLocalName(u) == localName)
               ?? name;
    }

    // The strategy types a class-level DefaultConfig entry may carry. A ReferenceStrategy
    // (cross-node alias) is rejected. CalculatedStrategy is supported, with arguments
    // referencing another node through their own propertyUri + instanceUri.
    private static readonly string[] SupportedDefaultConfigTypes =
    {
        "StaticStrategy", "BoundStrategy", "CalculatedStrategy", "NullStrategy"
    };

    /// <summary>
    /// Build the <see cref="PropertyConfiguration"/> a <c>defaultConfig</c> entry materialises
    /// as the class-level default for <paramref name="propertyUri"/>. Returns null when there is
    /// no entry, so the property simply declares without a class-level default.
    ///
    /// Throws <see cref="InvalidOperationException"/> when the entry names a
    /// <see cref="ReferenceStrategy"/>, an unknown strategy type or carries a malformed payload.
    /// A CalculatedStrategy's function URI resolves against the scope's function catalogue
    /// (bare name or URI), and each of its arguments builds into a literal or a property-ref
    /// <see cref="ArgumentValueSource"/>; a property reference may name another node through
    /// its own propertyUri + instanceUri.
    /// </summary>
    public static PropertyConfiguration? BuildDefaultConfig(
        IOntologyStore ontology, string scope, string propertyUri, PropertyConfigEntry? entry)
    {
        if (entry is null) return null;

        // Checked before the supported-type test so ReferenceStrategy gets its own message instead
        // of the generic unknown-type error.
        if (entry.Type == "ReferenceStrategy")
        {
            throw new InvalidOperationException(
                "Property DefaultConfig strategy 'ReferenceStrategy' is not supported on a " +
                "class-level default. A DefaultConfig supports StaticStrategy, BoundStrategy, " +
                "CalculatedStrategy and NullStrategy only — ReferenceStrategy (cross-node alias) is " +
                "deferred to a follow-up issue. A CalculatedStrategy argument may still target " +
                "another node via its own propertyUri + instanceUri.");
        }

        // Type names compare ordinally, so casing must match exactly.
        if (!SupportedDefaultConfigTypes.Contains(entry.Type, StringComparer.Ordinal))
        {
            throw new InvalidOperationException(
                $"Property DefaultConfig strategy type '{entry.Type}' is not recognised. " +
                $"Allowed values: {string.Join(", ", SupportedDefaultConfigTypes)}.");
        }

        // The default arm is only reachable for "NullStrategy", since every other name was
        // rejected above.
        PropertyStrategy strategy = entry.Type switch
        {
            "StaticStrategy" => BuildStaticStrategy(entry),
            "BoundStrategy" => BuildBoundStrategy(entry),
            "CalculatedStrategy" => BuildCalculatedStrategy(ontology, scope, entry),
            _ => new NullStrategy(),
        };

        return new PropertyConfiguration(propertyUri, strategy);
    }

    // StaticStrategy requires a 'value'.
    private static StaticStrategy BuildStaticStrategy(PropertyConfigEntry entry)
    {
        if (entry.Value is null)
            throw new InvalidOperationException(
                "Property DefaultConfig strategy 'StaticStrategy' requires a non-null 'value'.");
        return new StaticStrategy(entry.Value);
    }

    // BoundStrategy requires a 'bindingPath'.
    private static BoundStrategy BuildBoundStrategy(PropertyConfigEntry entry)
    {
        if (string.IsNullOrEmpty(entry.BindingPath))
            throw new InvalidOperationException(
                "Property DefaultConfig strategy 'BoundStrategy' requires a non-empty 'bindingPath'.");
        return new BoundStrategy(entry.BindingPath);
    }

    // CalculatedStrategy requires a 'functionUri' resolved against the scope's function
    // catalogue and an 'arguments' array (possibly empty, for a zero-parameter function).
    // Each argument builds into a literal or property-ref ArgumentValueSource; a property
    // reference may name another node through its own propertyUri + instanceUri.
    private static CalculatedStrategy BuildCalculatedStrategy(
        IOntologyStore ontology, string scope, PropertyConfigEntry entry)
    {
        if (string.IsNullOrEmpty(entry.FunctionUri))
            throw new InvalidOperationException(
                "Property DefaultConfig strategy 'CalculatedStrategy' requires a non-empty 'functionUri'.");

        // A null array is rejected while an empty one is accepted, telling a missing field apart
        // from a zero-parameter function.
        if (entry.Arguments is null)
            throw new InvalidOperationException(
                "Property DefaultConfig strategy 'CalculatedStrategy' requires an 'arguments' array " +
                "(an empty array is fine for a zero-parameter function).");

        var functionUri = ResolveFunctionUri(ontology, scope, entry.FunctionUri);
        // The argument's position is passed along only for error messages; the stored order comes
        // from the entry's own Order.
        var arguments = entry.Arguments
            .Select((argument, index) => BuildArgument(ontology, scope, argument, index))
            .ToList();

        return new CalculatedStrategy(functionUri, arguments);
    }

    // Build one CalculatedStrategy argument from its persisted entry: a literal or a property
    // reference (the property resolved against the scope catalogue, an optional instance target
    // kept verbatim).
    private static FunctionArgument BuildArgument(
        IOntologyStore ontology, string scope, PropertyConfigArgumentEntry argument, int index)
    {
        if (string.IsNullOrEmpty(argument.Parameter))
            throw new InvalidOperationException(
                $"Property DefaultConfig argument {index} is missing a 'parameter' name.");

        ArgumentValueSource source = argument.Type switch
        {
            "literal" => argument.Value is not null
                ? new LiteralValueSource(argument.Value)
                : throw new InvalidOperationException(
                    $"Property DefaultConfig argument {index} ('{argument.Parameter}') of type " +
                    $"'literal' requires a non-null 'value'."),
            "propertyRef" => !string.IsNullOrEmpty(argument.PropertyUri)
                ? new PropertyReferenceSource(
                    ResolvePropertyRefUri(ontology, scope, argument.PropertyUri),
                    string.IsNullOrEmpty(argument.InstanceUri) ? null : argument.InstanceUri)
                : throw new InvalidOperationException(
                    $"Property DefaultConfig argument {index} ('{argument.Parameter}') of type " +
                    $"'propertyRef' requires a non-empty 'propertyUri'."),
            _ => throw new InvalidOperationException(
                $"Property DefaultConfig argument {index} ('{argument.Parameter}') has type " +
                $"'{argument.Type}', which is not recognised. " +
                "Allowed values: literal, propertyRef."),
        };

        return new FunctionArgument(argument.Parameter, argument.Order, source);
    }

    // Bare-name-first, uniform with every other ontology entity: a function reference resolves
    // by its bare localName (expanded to the current scope) against the function catalogue, a
    // URI or URN being matched as-is; an unresolved name falls back to its scope-qualified URI.
    private static string ResolveFunctionUri(IOntologyStore ontology, string scope, string reference)
    {
        if (reference.StartsWith("urn:") || reference.StartsWith("http://") || reference.StartsWith("https://"))
            return reference;

        var functionUris = ontology.GetFunctions().Select(f => f.Uri).ToList();
        var name = UrnHelper.BuildUri(scope, reference);
        if (functionUris.Contains(name)) return name;
        // As with properties, an unknown function keeps its scope-qualified URI rather than
        // failing the write.
        return functionUris.FirstOrDefault(u => UrnHelper.ExtractLocalName(u) == reference) ?? name;
    }

    // Bare-name-first, uniform with every other ontology entity: a property-ref argument's
    // property resolves by its bare localName (expanded to the current scope) against the
    // property catalogue, its own instance target (if any) staying verbatim. A reference not
    // yet in the catalogue keeps its scope-qualified URI.
    private static string ResolvePropertyRefUri(IOntologyStore ontology, string scope, string reference)
    {
        if (reference.StartsWith("urn:") || reference.StartsWith("http://") || reference.StartsWith("https://"))
            return reference;

        var propertyUris = ontology.GetProperties().Select(p => p.Uri).ToList();
        var name = UrnHelper.BuildUri(scope, reference);
        if (propertyUris.Contains(name)) return name;
        return propertyUris.FirstOrDefault(u => UrnHelper.ExtractLocalName(u) == reference) ?? name;
    }
}
