/*
 * Validates the datatype pins and enumeration bindings that an entity type or relationship states
 * for its properties, and turns them into one PropertyPin record per property, or into the first
 * validation error found. Build makes two passes. The first pass resolves every property reference
 * from the datatype map and then from the enumeration map, collects their paths into per-property
 * buckets, and records the order in which properties were first seen. The second pass goes through
 * that order and checks each pin: the property must be used, the path must be a union value or a
 * compound field, no ancestor may already fix the leaf, the type must be a member of the allowed
 * range, and each enumeration binding's key type must match its pin. The helpers trim paths,
 * switch between the xsd: prefix and the full XSD namespace, and walk dotted field paths through
 * compound types.
 */
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Shared.Model;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

internal static class TypePinWriter
{
    /// <summary>
    /// Full XSD namespace. ExpandXsd swaps the xsd: prefix for it, so stored pins use full URIs,
    /// and ToCurie swaps it back for error messages.
    /// </summary>
    private const string Xsd = "http://www.w3.org/2001/XMLSchema#";
    private const string XsdCurieRoot = "xsd:";

    /// <summary>
    /// KeyPrefix starts every error code and Noun names the subject in messages; for example,
    /// EntityType produces the code "EntityType.PropertyNotFound" and the text "Type 'X' pins
    /// property ...".
    /// </summary>
    internal readonly record struct Surface(string KeyPrefix, string Noun)
    {
        public static readonly Surface EntityType   = new("EntityType", "Type");
        public static readonly Surface Relationship = new("Relationship", "Relationship");
    }

    /// <summary>
    /// Returns either the full list of records or the first error. It never returns a partial list,
    /// because each check returns as soon as it fails.
    /// </summary>
    public static Result<IReadOnlyList<PropertyPin>> Build(
        IOntologyStore ontology,
        string scope,
        string classUri,
        Surface surface,
        IReadOnlyCollection<string> usedPropertyUris,
        IReadOnlyCollection<string> ancestorUris,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? pins,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? enumPins)
    {
        // When there is nothing to pin, the method succeeds with an empty list and never reads the
        // ontology.
        if ((pins is null || pins.Count == 0) && (enumPins is null || enumPins.Count == 0))
            return Result.Success<IReadOnlyList<PropertyPin>>(Array.Empty<PropertyPin>());

        var className = UrnHelper.ExtractLocalName(classUri);
        // This snapshot of every known property URI is passed to the resolver as its candidate
        // set.
        var propertyUris = ontology.GetProperties().Select(p => p.Uri).ToList();

        // All of one property's pins travel together as one record.
        var pending = new Dictionary<string, SortedDictionary<string, string>>(StringComparer.Ordinal);

        // Enumeration bindings are a separate column, folded over the same
        // ordering afterwards.
        var pendingEnums = new Dictionary<string, SortedDictionary<string, string>>(StringComparer.Ordinal);

        // Property URIs in the order ResolveProperty first saw them, datatype map first. The
        // output records follow this order.
        var order = new List<string>();

        // ----- resolution ----------------------------------------------------

        Error Refuse(string key, string message)
            => new($"{surface.KeyPrefix}.{key}", message, ErrorType.Validation);

        // Resolves a trimmed reference within the scope. It fails unless the ontology both
        // resolves the reference and returns a definition for it, and it adds the URI to the order
        // only once, so a property named in both maps is folded once.
        Result<string> ResolveProperty(string reference)
        {
            var resolved = UrnHelper.ResolveToExistingUri(scope, reference, ontology.PropertyExists, propertyUris);
            if (resolved is null || ontology.GetProperty(resolved) is null)
                return Result.Failure<string>(Refuse("PropertyNotFound",
                    $"{surface.Noun} '{className}' pins property '{reference}', which does not exist in scope."));

            if (!order.Contains(resolved))
                order.Add(resolved);

            return Result.Success(resolved);
        }

        // The datatype column holds what was stated for each leaf.
        foreach (var (propertyReference, typesByPath) in pins ?? new Dictionary<string, IReadOnlyDictionary<string, string>>())
        {
            // Blank references and empty path maps are skipped without raising an error.
            if (string.IsNullOrWhiteSpace(propertyReference) || typesByPath is null || typesByPath.Count == 0)
                continue;

            var resolved = ResolveProperty(propertyReference.Trim());
            if (resolved.IsFailure)
                return Result.Failure<IReadOnlyList<PropertyPin>>(resolved.Error);

            // References that resolve to the same URI share one bucket, so their paths merge; for
            // a repeated path, the later entry wins.
            if (!pending.TryGetValue(resolved.Value, out var bucket))
                pending[resolved.Value] = bucket = new SortedDictionary<string, string>(StringComparer.Ordinal);

            foreach (var (rawPath, rawType) in typesByPath)
            {
                // A blank type drops that path, as though it had not been stated.
                if (string.IsNullOrWhiteSpace(rawType))
                    continue;

                bucket[NormalizePath(rawPath)] = ExpandXsd(XsdTypes.NormalizeBareDatatypeName(rawType.Trim()));
            }
        }

        // A binding names a leaf on the same path-or-empty grammar as the
        // data-type column: no separate API shape.
        foreach (var (propertyReference, bindingsByPath) in enumPins ?? new Dictionary<string, IReadOnlyDictionary<string, string>>())
        {
            if (string.IsNullOrWhiteSpace(propertyReference) || bindingsByPath is null || bindingsByPath.Count == 0)
                continue;

            var resolved = ResolveProperty(propertyReference.Trim());
            if (resolved.IsFailure)
                return Result.Failure<IReadOnlyList<PropertyPin>>(resolved.Error);

            if (!pendingEnums.TryGetValue(resolved.Value, out var bucket))
                pendingEnums[resolved.Value] = bucket = new SortedDictionary<string, string>(StringComparer.Ordinal);

            foreach (var (rawPath, rawEnumUri) in bindingsByPath)
            {
                if (string.IsNullOrWhiteSpace(rawEnumUri))
                    continue;
                // Enumeration references are only trimmed here. They are resolved and validated
                // during the fold.
                bucket[NormalizePath(rawPath)] = rawEnumUri.Trim();
            }
        }

        // ----- fold to one record per property, carrying enumerations too -----

        var result = new List<PropertyPin>();

        foreach (var propertyUri in order)
        {
            // The null-forgiving operator relies on ResolveProperty, which already rejected any
            // property with no definition.
            var definition = ontology.GetProperty(propertyUri)!;
            var propertyName = UrnHelper.ExtractLocalName(propertyUri);
            // Fields is empty when only enumeration bindings name this property. Any non-blank
            // binding then fails PinEnumWithoutType, because its path has no pinned type.
            var fields = pending.GetValueOrDefault(propertyUri) ?? new SortedDictionary<string, string>(StringComparer.Ordinal);
            var bindings = pendingEnums.GetValueOrDefault(propertyUri);

            // A property can be pinned only if the class or one of its ancestors already uses it.
            if (!usedPropertyUris.Contains(propertyUri, StringComparer.Ordinal))
                return Result.Failure<IReadOnlyList<PropertyPin>>(Refuse("PinOnUnusedProperty",
                    $"{surface.Noun} '{className}' pins property '{propertyName}', which it does not use. " +
                    $"Attach '{propertyName}' to '{className}' or an ancestor first."));

            // The empty path pins the union's value, and any other path pins a compound field, so
            // a map such as {"": A, "amount": B} is rejected.
            if (fields.ContainsKey(string.Empty) && fields.Count > 1)
                return Result.Failure<IReadOnlyList<PropertyPin>>(Refuse("PinPathUnknown",
                    $"{surface.Noun} '{className}' pins both the value type of '{propertyName}' and its fields. " +
                    $"'{propertyName}' is either a union or a data type, so pin one or the other."));

            // This may be null when the property's range is not a compound type. Only field paths
            // need it.
            var compound = ontology.GetCompoundRange(propertyUri);

            foreach (var (path, typeUri) in fields)
            {
                var label = path.Length == 0 ? propertyName : $"{propertyName}.{path}";
                IReadOnlyList<string> members;

                if (path.Length == 0)
                {
                    // A whole-value pin needs a union of at least two members to choose from.
                    var union = definition.UnionMembers ?? [];
                    if (union.Count < 2)
                        return Result.Failure<IReadOnlyList<PropertyPin>>(Refuse("PinPathUnknown",
                            $"{surface.Noun} '{className}' pins the value type of '{propertyName}', whose type is not a union."));

                    members = union;
                }
                else
                {
                    // A dotted or named path can only be checked against a compound range.
                    if (compound is null)
                        return Result.Failure<IReadOnlyList<PropertyPin>>(Refuse("PinPathUnknown",
                            $"{surface.Noun} '{className}' pins '{label}', but '{propertyName}' has no data type to resolve it against."));

                    // Null means a segment or the leaf does not name a field.
                    var resolvedField = ResolveFieldPath(ontology, compound.BaseCompoundUri, path);
                    if (resolvedField is null)
                        return Result.Failure<IReadOnlyList<PropertyPin>>(Refuse("PinPathUnknown",
                            $"{surface.Noun} '{className}' pins '{label}', which is not a field of " +
                            $"'{UrnHelper.ExtractLocalName(compound.BaseCompoundUri)}'."));

                    // A leaf already fixed by the property itself cannot be
                    // pinned again by the type.
                    if (compound.FieldTypeOverrides.TryGetValue(path, out var fixedHere))
                        return Result.Failure<IReadOnlyList<PropertyPin>>(Refuse("PinAlreadyFixed",
                            $"'{label}' is already fixed to '{ToCurie(fixedHere)}' by property '{propertyName}'. " +
                            $"A property pin is final."));

                    // The allowed types for the leaf come from the field's range in its owning
                    // compound.
                    members = ontology.GetCompoundFieldRange(resolvedField.Value.OwnerCompoundUri, resolvedField.Value.FieldName).ToList();
                }

                // One fixing per leaf: a subtype may only pin a leaf its
                // ancestors left OPEN.
                foreach (var ancestorUri in ancestorUris)
                {
                    // Only the first effective pin of each ancestor for this property and this
                    // exact path counts. Any match fails, because a leaf can be fixed only once
                    // along the inheritance chain.
                    var binding = ontology.GetEffectivePropertyPins(ancestorUri)
                        .FirstOrDefault(p => string.Equals(p.PropertyUri, propertyUri, StringComparison.Ordinal)
                                          && p.FieldTypeOverrides.ContainsKey(path));
                    if (binding is null)
                        continue;

                    // The message names the type where the pin was declared, or the ancestor
                    // itself if no declaring type is recorded.
                    var bindingOwner = string.IsNullOrEmpty(binding.DeclaredOnUri) ? ancestorUri : binding.DeclaredOnUri;
                    return Result.Failure<IReadOnlyList<PropertyPin>>(Refuse("PinAlreadyFixed",
                        $"'{label}' is already fixed to '{ToCurie(binding.FieldTypeOverrides[path])}' by ancestor type " +
                        $"'{UrnHelper.ExtractLocalName(bindingOwner)}'. A subtype only pins a leaf its ancestors left open."));
                }

                // An empty member list skips the membership check, so any type is accepted for
                // that leaf.
                if (members.Count > 0 && !members.Contains(typeUri, StringComparer.Ordinal))
                {
                    const string code = "PinNotAMember";
                    return Result.Failure<IReadOnlyList<PropertyPin>>(Refuse(code,
                        $"{surface.Noun} '{className}' pins '{label}' to '{ToCurie(typeUri)}', which is not one of {string.Join(", ", members.Select(PropertyDeferral.LocalName))}."));
                }
            }

            // Enumeration bindings are folded into the same property's record.

            Dictionary<string, string>? resolvedBindings = null;
            if (bindings is not null)
            {
                // Only bindings that pass every check below are stored.
                resolvedBindings = new Dictionary<string, string>(StringComparer.Ordinal);

                foreach (var (path, enumUri) in bindings)
                {
                    var label = path.Length == 0 ? propertyName : $"{propertyName}.{path}";
                    // An unresolvable reference becomes the empty string, so it skips the lookup
                    // and fails as PinEnumUnknown.
                    var uri = PropertyWriteResolver.ResolveEnumUri(ontology, scope, enumUri) ?? string.Empty;
                    var evt = uri.Length == 0 ? null : ontology.GetEnumType(uri);

                    if (evt is null)
                        return Result.Failure<IReadOnlyList<PropertyPin>>(Refuse("PinEnumUnknown",
                            $"{surface.Noun} '{className}' binds '{label}' to '{enumUri}', which is not a known " +
                            $"enumeration type. Define the enumeration type first."));

                    // A non-null result is an error that is returned as it is.
                    var foreignBinding = CrossLibraryReferenceGuard.Check(ontology, scope, uri, "Enumeration type");
                    if (foreignBinding is not null)
                        return Result.Failure<IReadOnlyList<PropertyPin>>(foreignBinding);

                    // A declaration binds a POSITION, not a trigger. This
                    // directly-stated set (the datatype column, folded above)
                    // is looked up: never the property's inheritance closure.
                    if (!fields.TryGetValue(path, out var pinnedType))
                        return Result.Failure<IReadOnlyList<PropertyPin>>(Refuse("PinEnumWithoutType",
                            $"{surface.Noun} '{className}' binds '{label}' to enumeration type " +
                            $"'{UrnHelper.ExtractLocalName(uri)}' without pinning that leaf's type. " +
                            $"Pin '{label}' to '{ToCurie(evt.KeyType)}', the enumeration's key type."));

                    // The comparison is ordinal on the expanded pinned URI, so the key type must
                    // be in exactly the same form to match.
                    if (!string.Equals(pinnedType, evt.KeyType, StringComparison.Ordinal))
                        return Result.Failure<IReadOnlyList<PropertyPin>>(Refuse("PinEnumKeyMismatch",
                            $"{surface.Noun} '{className}' pins '{label}' to '{ToCurie(pinnedType)}' but binds it to " +
                            $"enumeration type '{UrnHelper.ExtractLocalName(uri)}', whose key type is " +
                            $"'{ToCurie(evt.KeyType)}'. The pinned type and the key type must agree."));

                    // The resolved URI is stored, not the reference as written.
                    resolvedBindings[path] = uri;
                }
            }

            // A property with no datatype pins produces no record.
            if (fields.Count == 0)
                continue;

            // An empty binding map is stored as null.
            result.Add(new PropertyPin(
                propertyUri,
                classUri,
                fields,
                resolvedBindings is not null && resolvedBindings.Count > 0 ? resolvedBindings : null));
        }

        return Result.Success<IReadOnlyList<PropertyPin>>(result);
    }

    // ----- helpers ---------------------------------------------------------

    public static IReadOnlyCollection<string> Ancestors(IOntologyStore ontology, string classUri)
        => ontology.GetDirectSuperClasses(classUri).Where(a => !string.Equals(a, classUri, StringComparison.Ordinal)).ToList();

    /// <summary>
    /// Null becomes the empty path, the same as a whole-value pin.
    /// </summary>
    private static string NormalizePath(string path) => path?.Trim() ?? string.Empty;

    private static string ExpandXsd(string value)
        => value.StartsWith(XsdCurieRoot, StringComparison.Ordinal)
            ? Xsd + value[XsdCurieRoot.Length..]
            : value;

    /// <summary>
    /// Inverse of ExpandXsd. URIs outside the XSD namespace are returned unchanged.
    /// </summary>
    private static string ToCurie(string uri)
        => uri.StartsWith(Xsd, StringComparison.Ordinal) ? XsdCurieRoot + uri[Xsd.Length..] : uri;

    /// <summary>
    /// Descends dotted <paramref name="path"/> through member compounds,
    /// returning the compound whose field is the leaf's deepest segment.
    /// </summary>
    private static (string OwnerCompoundUri, string FieldName)? ResolveFieldPath(IOntologyStore ontology, string baseCompoundUri, string path)
    {
        // For "address.city", the loop walks "address" and "city" is the leaf; a path with no dot
        // skips the loop and checks the base compound directly.
        var segments = path.Split('.');
        var currentCompoundUri = baseCompoundUri;

        for (var i = 0; i < segments.Length - 1; i++)
        {
            var field = ontology.GetCompoundType(currentCompoundUri)?.Fields.FirstOrDefault(f => string.Equals(f.Name, segments[i], StringComparison.Ordinal));
            // Every segment except the last must name a field whose type is itself a compound
            // type, otherwise the path cannot go further.
            if (field is null || string.IsNullOrEmpty(field.TypeUri) || ontology.GetCompoundType(field.TypeUri) is null)
                return null;
            currentCompoundUri = field.TypeUri;
        }

        var leaf = segments[^1];
        // The leaf only has to exist as a field of the last compound reached. Its type is checked
        // later, against GetCompoundFieldRange.
        return ontology.GetCompoundType(currentCompoundUri)?.Fields.Any(f => string.Equals(f.Name, leaf, StringComparison.Ordinal)) == true
            ? (currentCompoundUri, leaf)
            : null;
    }
}
