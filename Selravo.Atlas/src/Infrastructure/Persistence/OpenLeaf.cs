using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// An open slot of a property's range: where it sits and the members it
/// may still be.
/// </summary>
/// <param name="Path">Dot-joined field path over the compound spec;
/// empty for a value-set-level (non-compound) union.</param>
public sealed record OpenLeaf(string Path, IReadOnlyList<string> Members);

/// <summary>
/// The "this or that" read: which slots of a property's range are open,
/// so an Instance Type that uses the property must narrow each one.
/// </summary>
public static class PropertyDeferral
{
    /// <summary>The open leaves of a property: its own range union when
    /// that has two or more members, otherwise each open field of its
    /// compound range.</summary>
    public static IReadOnlyList<OpenLeaf> OpenLeaves(IOntologyStore store, string propertyUri)
        => Compute(
            store.GetPropertyRangeUnion(propertyUri).ToList(),
            store.GetCompoundRange(propertyUri),
            store.GetCompoundType,
            (compound, field) => store.GetCompoundFieldRange(compound, field).ToList());

    internal static IReadOnlyList<OpenLeaf> Compute(
        IReadOnlyList<string> ownUnion,
        CompoundRangeSpec? spec,
        Func<string, CompoundPropertyType?> getCompound,
        Func<string, string, IReadOnlyList<string>> getFieldRange)
    {
        // A union of two or more members is open as a whole, and the compound fields are then not
        // walked.
        if (ownUnion.Count >= 2)
        {
            return [new OpenLeaf(string.Empty, ownUnion)];
        }

        // A single-member or empty union on a non-compound range leaves nothing open.
        if (spec is null)
        {
            return [];
        }

        var leaves = new List<OpenLeaf>();
        // The walk starts from the range's own field overrides, so fields pinned on the property
        // itself are never open.
        Walk(getCompound, getFieldRange, spec.BaseCompoundUri, string.Empty, spec.FieldTypeOverrides,
            new HashSet<string>(StringComparer.Ordinal), leaves);
        return leaves;
    }

    /// <summary>The per-pin open leaves: the declared open-ness minus the
    /// paths the Type's Property Pins override.</summary>
    public static IReadOnlyList<OpenLeaf> OpenLeaves(IOntologyStore store, string classUri, string propertyUri)
    {
        var propertyLevel = OpenLeaves(store, propertyUri);
        // With no property-level leaves there is nothing for pins to close, so the class's pins
        // are not fetched.
        return propertyLevel.Count == 0
            ? propertyLevel
            : Subtract(propertyLevel, propertyUri, store.GetEffectivePropertyPins(classUri));
    }

    /// <summary>
    /// Removes the leaves the pins close: a pin on the property closes
    /// each field path it overrides.
    /// </summary>
    public static IReadOnlyList<OpenLeaf> Subtract(
        IReadOnlyList<OpenLeaf> propertyLevel, string propertyUri,
        IEnumerable<PropertyPin> pins)
    {
        if (propertyLevel.Count == 0)
        { 
            return propertyLevel;
        }

        var closed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pin in pins)
        {
            // Only pins on this same property count; pins on other properties never close these
            // leaves.
            if (string.Equals(pin.PropertyUri, propertyUri, StringComparison.Ordinal))
            {
                foreach (var path in pin.FieldTypeOverrides.Keys)
                {
                    // A pin closes a leaf only by exact path, so pinning "a" does not close "a.b".
                    closed.Add(path);
                }
            }
        }

        if (closed.Count > 0)
        {
            // The whole-value leaf has an empty path and is closed only by an override keyed by
            // the empty string.
            var open = propertyLevel.Where(l => !closed.Contains(l.Path)).ToList();
            return open;
        }

        return propertyLevel;
    }

    /// <summary>Whether a property has any open leaf.</summary>
    public static bool IsDeferred(IOntologyStore store, string propertyUri)
        => OpenLeaves(store, propertyUri).Count > 0;

    /// <summary>
    /// A readable description of the open leaves.
    /// </summary>
    public static string Describe(IReadOnlyList<OpenLeaf> leaves)
        => string.Join("; ",
            leaves.Select(l =>
            {
                var members = string.Join(", ", l.Members.Select(LocalName));
                // An empty path marks the property's own union rather than a compound field.
                return l.Path.Length == 0
                    ? $"the value is one of {members}"
                    : $"{l.Path} is one of {members}";
            }));

    /// <summary>The non-compound types a property is attached to, plus the
    /// relationships that carry it.</summary>
    public static IReadOnlyList<string> AttachingClasses(IOntologyStore store, PropertyDefinition property)
        => (from type in property.AttachedTypes where !store.CompoundTypeExists(type) select type).ToList().Concat(
            (from relationship in store.GetRelationships() where relationship.Properties.Contains(property.Uri, StringComparer.Ordinal) select relationship.Uri).ToList()
        ).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Walks the compound graph from the range, recording each open
    /// (unpinned) leaf by its dot-joined path; a field whose type is itself
    /// a compound is walked in turn.
    /// </summary>
    private static void Walk(
        Func<string, CompoundPropertyType?> getCompound,
        Func<string, string, IReadOnlyList<string>> getFieldRange,
        string compoundUri, string prefix,
        IReadOnlyDictionary<string, string> pins,
        HashSet<string> visiting, List<OpenLeaf> leaves)
    {
        // A compound already on the current path is skipped, so a compound that holds itself
        // directly or indirectly does not recurse forever.
        if (!visiting.Add(compoundUri))
        {
            return; // cycle guard
        }

        if (getCompound(compoundUri) is { } compound)
        {
            foreach (var field in compound.Fields)
            {
                var path = prefix + field.Name;
                // Pin keys are full dot-joined paths from the range root, for example
                // "position.unit", not field names alone.
                if (pins.ContainsKey(path))
                {
                    continue; // this component is closed by a type PIN
                }

                // A field typed by a compound is descended into instead of being reported, with
                // its path plus "." as the new prefix.
                if (!string.IsNullOrEmpty(field.TypeUri) && getCompound(field.TypeUri) is not null)
                {
                    Walk(getCompound, getFieldRange, field.TypeUri, path + ".", pins, visiting, leaves);
                    continue;
                }

                var members = getFieldRange(compoundUri, field.Name);
                // Only fields that still allow two or more members are open; a single member is
                // already fixed.
                if (members.Count >= 2)
                {
                    leaves.Add(new OpenLeaf(path, members));
                }
            }
        }

        // Removing the compound after its walk lets the same compound appear again under a sibling
        // field without being taken for a cycle.
        visiting.Remove(compoundUri);
    }

    public static string LocalName(string uri)
    {
        var index = uri.LastIndexOfAny(['#', ':', '/']);
        // A URI with no separator, or one that ends in a separator, is returned whole rather than
        // as an empty name.
        return index < 0 || index >= uri.Length - 1 ? uri : uri[(index + 1)..];
    }
}
