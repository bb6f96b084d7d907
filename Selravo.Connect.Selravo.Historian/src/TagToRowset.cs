using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Historian.Shared;

namespace Selravo.Connect.Selravo.Historian;

/// <summary>
/// Maps a Historian <see cref="Tag"/> to a rowset for ingestion.
/// </summary>
/// <remarks>
/// Every column is a string. The <c>UOM</c> and <c>Fields</c> dictionaries are
/// pre-stringified to JSON objects. Missing fields emit a null cell so the per-cell
/// absence is kept rather than being collapsed to an empty string.
/// </remarks>
internal static class TagToRowset
{
    private static readonly JsonSerializerOptions DictJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Builds a zero-row rowset with the column schema.</summary>
    public static CompoundRowSet EmptySchema() => new(0,
    [
        new StringColumn("name", null, Array.Empty<string>()),
        new StringColumn("description", null, Array.Empty<string>()),
        new StringColumn("format", null, Array.Empty<string>()),
        new StringColumn("dataType", null, Array.Empty<string>()),
        new StringColumn("uom", null, Array.Empty<string>()),
        new StringColumn("fields", null, Array.Empty<string>()),
    ]);

    /// <summary>
    /// Builds a compound rowset from a batch of tags. Returns <see cref="EmptySchema"/> if
    /// <paramref name="tags"/> is empty.
    /// </summary>
    public static CompoundRowSet Build(System.Collections.Generic.IReadOnlyList<Tag> tags)
    {
        var n = tags.Count;
        // An empty batch still returns all six columns, so consumers always see a stable schema.
        if (n == 0)
        {
            return EmptySchema();
        }

        var names = new string[n];
        var descriptions = new string[n];
        var formats = new string[n];
        var dataTypes = new string[n];
        var uoms = new string[n];
        var fields = new string[n];
        // Null-marker arrays stay null until the first missing value in their column, so a batch
        // with no gaps allocates none.
        bool[]? descNulls = null;
        bool[]? fmtNulls   = null;
        bool[]? typeNulls  = null;
        bool[]? uomNulls   = null;
        bool[]? fieldsNulls = null;

        for (var i = 0; i < n; i++)
        {
            var t = tags[i];
            // Name has no null marker; a missing name becomes an empty string and cannot be told
            // apart from a real empty name.
            names[i] = t.Name ?? string.Empty;
            (descriptions[i], descNulls)  = AssignNullable(t.Description, i, n, descNulls);
            (formats[i],      fmtNulls)   = AssignNullable(t.Format,      i, n, fmtNulls);
            (dataTypes[i],    typeNulls)   = AssignNullable(t.DataType,    i, n, typeNulls);
            (uoms[i],         uomNulls)    = AssignDictAsJson(t.UOM,       i, n, uomNulls);
            (fields[i],       fieldsNulls) = AssignDictAsJson(t.Fields,    i, n, fieldsNulls);
        }

        return new CompoundRowSet(n,
        [
            new StringColumn("name",        null,        names),
            new StringColumn("description", descNulls,   descriptions),
            new StringColumn("format",      fmtNulls,    formats),
            new StringColumn("dataType",    typeNulls,   dataTypes),
            new StringColumn("uom",         uomNulls,    uoms),
            new StringColumn("fields",      fieldsNulls, fields),
        ]);
    }

    // ---- Null-aware assignment helpers ---

    // A null source yields a null cell (the per-cell marker carries the null cleanly). A
    // non-null source - including a non-null empty string - yields normal stored content.
    private static (string Value, bool[]? Nulls) AssignNullable(string? source, int i, int n, bool[]? nulls)
    {
        if (source is null)
        {
            // Sized to the whole batch on first use; earlier rows stay false. For n = 4 with only
            // row 2 null, the array is [false, false, true, false].
            nulls ??= new bool[n];
            nulls[i] = true;
            // The stored string is just a placeholder; the marker at index i is what records the
            // null.
            return (string.Empty, nulls);
        }
        return (source, nulls);
    }

    private static (string Value, bool[]? Nulls) AssignDictAsJson<TKey, TValue>(System.Collections.Generic.Dictionary<TKey, TValue>? source, int i, int n, bool[]? nulls) where TKey : notnull
    {
        if (source is null)
        {
            nulls ??= new bool[n];
            nulls[i] = true;
            return (string.Empty, nulls);
        }
        // An empty but non-null dictionary serializes to "{}", which differs from a null cell.
        return (JsonSerializer.Serialize(source, DictJson), nulls);
    }
}
