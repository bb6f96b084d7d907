using System.Globalization;
using System.Linq;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// Driver-neutral substitution engine for enumeration member keys in egress batches. Every
/// driver uses this one implementation, so the substitution policy cannot drift from one
/// driver to the next.
///
/// A column takes part only when its declared enumeration type is <i>available</i> in the
/// batch's metadata. A type whose lookup comes back Unavailable keeps the column's ordinal
/// values, and the type is reported to the caller once.
///
/// For a column that is substituted:
///   - under <see cref="EgressEnumValues.Label"/> the value becomes the member's declared
///     label. When no label is declared it becomes the member name, and failing that the
///     canonical key.
///   - under any other mode the value becomes the member name, or else the canonical key.
///   - a key that the metadata reports as NotDeclared stays as its canonical key and is
///     reported once per (type URI, key).
///   - the column's type, and each of its cells' types, becomes String.
/// </summary>
public static class EgressEnumValueSubstitution
{
    /// <summary>Prefix of the synthetic type handle that is reported when no type could be
    /// resolved for an instance-based subscription.</summary>
    public const string UnknownTypePrefix = "instance:";

    /// <summary>Convenience overload: resolves the subscription's type declaration from
    /// <c>batch.Metadata</c>, then runs
    /// <see cref="Apply(EgressBatch,EgressTypeDeclaration,out IReadOnlyList{string},Action{string,string})"/>.</summary>
    public static EgressBatch Apply(
        EgressBatch batch,
        out IReadOnlyList<string> unavailableEnumTypes,
        Action<string, string>? onUnknownKey = null)
    {
        // Type-description subscriptions and the Key mode leave the batch as it is and report
        // nothing.
        var subscription = batch.Subscription;
        IReadOnlyList<string> localUnavailable;
        if (subscription.EnumValues == EgressEnumValues.Key || subscription.Mode == SubscriptionMode.TypeDescription)
        {
            localUnavailable = Array.Empty<string>();
            unavailableEnumTypes = localUnavailable;
            return batch;
        }
        var metadata = batch.Metadata;
        // type-based modes carry their type URI; otherwise the instance's type is resolved
        // from the metadata.
        var typeUri = subscription.Mode is SubscriptionMode.Type
            or SubscriptionMode.TypeProperty
            ? subscription.TypeUri
            : subscription.InstanceUri is { } instance && metadata is not null
                ? metadata.InstanceTypeUri(instance)
                : null;
        var declaration = typeUri is null || metadata is null ? null : metadata.TypeDeclaration(typeUri);
        if (declaration is null)
        {
            // With no type URI, the reported handle is "instance:" followed by the instance URI,
            // so the caller can still see which subscription failed.
            localUnavailable = new[] { typeUri ?? UnknownTypePrefix + subscription.InstanceUri };
            unavailableEnumTypes = localUnavailable;
            return batch;
        }
        return Apply(batch, declaration, out unavailableEnumTypes, onUnknownKey);
    }

    /// <summary>Applies the driver-neutral substitution using an explicit declaration. The
    /// input is never modified: the method returns a new <see cref="EgressBatch"/>, or the
    /// input unchanged when there is nothing to do.
    ///
    /// A column's enumeration type is judged available or unavailable from the column's
    /// first present key. Once a type has been found unavailable, every later column of
    /// that type also keeps its ordinal values.</summary>
    public static EgressBatch Apply(
        EgressBatch batch,
        EgressTypeDeclaration declaration,
        out IReadOnlyList<string> unavailableEnumTypes,
        Action<string, string>? onUnknownKey = null)
    {
        // The out list is set before any early return, so callers always get a non-null list; it
        // stays empty when nothing is substituted.
        unavailableEnumTypes = Array.Empty<string>();
        if (batch.Subscription.EnumValues == EgressEnumValues.Key || declaration is null)
        {
            return batch;
        }
        // Maps a leaf's column to its enumeration type URI; if two leaves name the same column,
        // the later one wins. It stays null when the declaration has no enumeration leaves, which
        // skips all further work.
        Dictionary<string, string>? enumUriByProperty = null;
        foreach (var leaf in declaration.LeavesByPath.Values)
        {
            if (leaf.EnumTypeUri is { } enumUri)
            {
                (enumUriByProperty ??= new Dictionary<string, string>(StringComparer.Ordinal))[leaf.Column] = enumUri;
            }
        }
        if (enumUriByProperty is null)
        {
            return batch;
        }
        var columns = batch.Rows.Columns;
        var isSubstituted = new bool[columns.Count];
        var anySubstituted = false;
        for (var c = 0; c < columns.Count; c++)
        {
            if (enumUriByProperty.ContainsKey(columns[c].PropertyUri))
            {
                isSubstituted[c] = true;
                anySubstituted = true;
            }
        }
        if (!anySubstituted)
        {
            return batch;
        }
        var metadata = batch.Metadata;
        var unavailableTypes = new List<string>();
        for (var c = 0; c < columns.Count; c++)
        {
            if (!isSubstituted[c])
            {
                continue;
            }
            var enumTypeUri = enumUriByProperty[columns[c].PropertyUri];
            // the type has already been found unavailable: this column keeps its ordinal
            // values too, and the type is reported only once.
            if (unavailableTypes.Contains(enumTypeUri, StringComparer.Ordinal))
            {
                isSubstituted[c] = false;
                continue;
            }
            // Availability is judged from the first present, non-null key only; a column with no
            // such key is left marked for substitution and just rewrites its null cells' type.
            var first = FirstKey(batch.Rows.Rows, c);
            if (first is null)
            {
                continue;
            }
            // With no metadata at all the type counts as unavailable. This keeps the later
            // metadata! dereference sound, because a column stays marked only after a non-null
            // metadata answered for it.
            if (metadata is not null && metadata.EnumMember(enumTypeUri, first).Status != MetadataLookupStatus.Unavailable)
            {
                continue;
            }
            unavailableTypes.Add(enumTypeUri);
            isSubstituted[c] = false;
        }
        // Each unavailable type appears here once, even when several columns share it.
        unavailableEnumTypes = unavailableTypes;
        if (!isSubstituted.Contains(true))
        {
            return batch;
        }

        var newColumns = new List<EgressColumn>(columns.Count);
        for (var c = 0; c < columns.Count; c++)
        {
            newColumns.Add(isSubstituted[c] ? columns[c] with { Type = EgressColumnType.String } : columns[c]);
        }
        var reportedKeys = new HashSet<(string TypeUri, string Key)>();
        var newRows = new List<EgressRow>(batch.Rows.Rows.Count);
        foreach (var row in batch.Rows.Rows)
        {
            var newCells = new List<EgressCell>(row.Cells.Count);
            for (var c = 0; c < row.Cells.Count; c++)
            {
                var cell = row.Cells[c];
                // A row with more cells than the column list passes its extra cells through
                // unchanged.
                if (c >= isSubstituted.Length || !isSubstituted[c])
                {
                    newCells.Add(cell);
                    continue;
                }
                // Absent and null cells carry no key to look up; they only take the String type,
                // so cell types agree with the retyped column.
                if (!cell.IsPresent || cell.IsNull || cell.Value is null)
                {
                    newCells.Add(cell with { Type = EgressColumnType.String });
                    continue;
                }
                var enumTypeUri = enumUriByProperty[columns[c].PropertyUri];
                var key = CanonicalKey(cell.Value);
                var lookup = metadata!.EnumMember(enumTypeUri, key);
                string value;
                if (lookup.Status == MetadataLookupStatus.Resolved)
                {
                    // An empty label counts as no label. For example, with Label mode and a member
                    // that has name "Running" and no label, the value is "Running"; with no name
                    // either, it is the canonical key such as "3".
                    value = batch.Subscription.EnumValues == EgressEnumValues.Label && !string.IsNullOrEmpty(lookup.Label)
                        ? lookup.Label!
                        : lookup.Name ?? key;
                }
                else
                {
                    value = key;
                    // Only NotDeclared is reported, once per (type URI, key) pair in this batch.
                    // Other non-available statuses on later keys keep the key silently.
                    if (lookup.Status == MetadataLookupStatus.NotDeclared &&
                        reportedKeys.Add((enumTypeUri, key)) &&
                        onUnknownKey is not null)
                    {
                        onUnknownKey(enumTypeUri, key);
                    }
                }
                newCells.Add(cell with { Type = EgressColumnType.String, Value = value });
            }
            newRows.Add(new EgressRow(row.InstanceUri, row.Watermark, row.Anchor, newCells));
        }
        return batch with { Rows = new EgressRowSet(newColumns, newRows) };
    }

    /// <summary>
    /// Canonical, culture-invariant rendering of a key value. Booleans become "true" or
    /// "false", and date-times use the round-trip ("O") format.
    /// </summary>
    public static string CanonicalKey(object value)
        => value switch
        {
            string s => s,
            bool b => b ? "true" : "false",
            DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty,
        };

    /// <summary>
    /// Scans rows in order for column c, skipping rows too short to have it. Returns null when no
    /// row has a present, non-null value.
    /// </summary>
    private static string? FirstKey(IReadOnlyList<EgressRow> rows, int c)
    {
        foreach (var row in rows)
        {
            if (c >= row.Cells.Count)
            {
                continue;
            }
            var cell = row.Cells[c];
            if (cell.IsPresent && !cell.IsNull && cell.Value is not null)
            {
                return CanonicalKey(cell.Value);
            }
        }
        return null;
    }
}
