using System.Text.Json;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// The one nested-JSON render shared by every driver's cloud egress payload. It builds a
/// node tree from a decoded <see cref="EgressRow"/> and writes it as JSON, depth-first.
/// 
/// Naming: each property's short name is nested at its dots, so Extent.Width_MM ↔
/// {"Extent":{"Width_MM":...}} and Physical.States.OnOff ↔
/// {"Physical":{"States":{"OnOff":...}}}.
/// 
/// Collision-safe naming: some top segments would collide, namely
///   - a segment that clashes with a record key (instanceUri, anchor, watermark or
///     emitTime), and
///   - a segment that carries more than one namespace among the row's present leaves.
/// Such a segment is emitted qualified by its property URI's namespace
/// ("urn:model:Physical":{...}). Every collision-free path keeps its exact shape. A leaf
/// that still cannot be placed, for example a property path that shadows a sub-object, is
/// written at the root under its full property URI.
/// </summary>
public static class EgressJsonPayload
{
    /// <summary>Renders the row's full JSON payload. The record fields come first:
    /// instanceUri, anchor and watermark (each only when set), then the batch's emit time.
    /// The present cells follow. Absent cells are simply absent nodes.</summary>
    public static byte[] ToJson(EgressRow row, EgressBatch batch, string? instanceUri)
    {
        // record fields first: a leaf at that name takes the qualified key, so it cannot
        // overwrite the record fields.
        var reserved = new HashSet<string>(StringComparer.Ordinal) { "emitTime" };
        // Only record fields that will really be written are reserved. A leaf named "anchor" keeps
        // its plain key on a row that has no anchor.
        if (instanceUri is not null)
        {
            reserved.Add("instanceUri");
        }
        if (row.Anchor is not null)
        {
            reserved.Add("anchor");
        }
        if (row.Watermark is not null)
        {
            reserved.Add("watermark");
        }
        var root = BuildTree(row, reserved);
        var buffer = new System.Buffers.ArrayBufferWriter<byte>(256);
        using var writer = new Utf8JsonWriter(buffer);
        writer.WriteStartObject();
        if (instanceUri is not null)
        {
            writer.WriteString("instanceUri", instanceUri);
        }
        if (row.Anchor is { } anchor)
        {
            writer.WriteString("anchor", anchor);
        }
        if (row.Watermark is { } watermark)
        {
            writer.WriteString("watermark", watermark);
        }
        // emitTime is always written, which is why it is always reserved.
        writer.WriteString("emitTime", batch.EmitTime);
        WriteChildren(writer, root);
        writer.WriteEndObject();
        // The writer buffers until flushed; its bytes must reach the buffer before they are copied.
        writer.Flush();
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Builds in two passes because a top segment's namespace count must be known before any of its
    /// leaves is placed. Otherwise the first leaf under a shared segment would keep its plain key
    /// and only later ones would be qualified.
    /// </summary>
    private static Node BuildTree(EgressRow row, HashSet<string> reserved)
    {
        // pass 1 — which top segments carry more than one distinct namespace among the
        // row's present leaves. Those segments emit under their namespace-qualified key;
        // everything else stays the exact name-shaped render.
        var namespacesByTop = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var cell in row.Cells)
        {
            if (!cell.IsPresent)
            {
                continue;
            }
            var shortName = ShortName(cell.PropertyUri);
            // A URI that ends in ':' or contains no ':' gives a short name equal to the whole URI,
            // so only an empty URI has an empty short name; it joins no namespace set.
            if (shortName.Length == 0)
            {
                continue;
            }
            var top = TopSegment(shortName);
            if (!namespacesByTop.TryGetValue(top, out var set))
            {
                namespacesByTop[top] = set = new HashSet<string>(StringComparer.Ordinal);
            }
            // The namespace is the URI minus its short name. For example,
            // "urn:model:Physical.States.OnOff" gives the namespace "urn:model:".
            set.Add(Namespace(cell.PropertyUri, shortName));
        }

        var root = new Node();
        foreach (var cell in row.Cells)
        {
            if (!cell.IsPresent)
            {
                continue;
            }
            var shortName = ShortName(cell.PropertyUri);
            var segments = shortName.Split('.');
            // degenerate URI (empty segment): park the leaf at the root under its full
            // URI rather than producing an empty key.
            if (Array.Exists(segments, s => s.Length == 0))
            {
                root.SetLeaf(cell.PropertyUri, cell);
                continue;
            }
            var top = segments[0];
            // Every leaf under a colliding top segment is qualified, not just the later ones, so
            // the output shape does not depend on column order.
            if (reserved.Contains(top) || (namespacesByTop.TryGetValue(top, out var namespaces) && namespaces.Count > 1))
            {
                // The qualified key is the namespace joined straight onto the segment, for example
                // "urn:model:" + "Physical" gives "urn:model:Physical".
                segments[0] = Namespace(cell.PropertyUri, shortName) + top;
            }
            // the path collided (a property path shadowing a sub-object or a taken key):
            // last resort, the leaf under its full property URI.
            if (!TryInsert(root, segments, cell))
            {
                // The full URI can itself be taken, for example by an earlier cell with the same
                // URI. SetLeaf then returns false and that cell is silently left out.
                root.SetLeaf(cell.PropertyUri, cell);
            }
        }
        return root;
    }

    /// <summary>
    /// Checks the whole path before creating anything, so a failed insert never leaves empty branch
    /// objects behind in the output.
    /// </summary>
    private static bool TryInsert(Node root, string[] segments, EgressCell cell)
    {
        // walk down the part of the path that already exists. Give up if the whole path is
        // already taken, or if the walk runs into a leaf.
        var node = root;
        for (var i = 0; i < segments.Length; i++)
        {
            var next = node.FindChild(segments[i]);
            if (next is null)
            {
                break;
            }
            // Fails when the exact path already exists, as a leaf or as a branch, or when an
            // earlier segment is already a leaf. A value cannot also be an object.
            if (i == segments.Length - 1 || next.IsLeaf)
            {
                return false;
            }
            node = next;
        }
        node = root;
        for (var i = 0; i < segments.Length - 1; i++)
        {
            node = node.GetOrAddBranch(segments[i]);
        }
        return node.SetLeaf(segments[^1], cell);
    }

    private static string ShortName(string propertyUri)
    {
        var marker = propertyUri.LastIndexOf(':');
        // Returns the text after the last ':'. When ':' is missing or is the last character, the
        // whole URI is returned.
        return marker >= 0 && marker < propertyUri.Length - 1 ? propertyUri[(marker + 1)..] : propertyUri;
    }

    /// <summary>
    /// The first dot-separated path segment.
    /// </summary>
    private static string TopSegment(string shortName)
    {
        var dot = shortName.IndexOf('.');
        return dot >= 0 ? shortName[..dot] : shortName;
    }

    private static string Namespace(string propertyUri, string shortName)
    {
        // This relies on shortName being a suffix of propertyUri, which ShortName guarantees. When
        // there is no ':', the namespace is empty.
        return propertyUri[..^shortName.Length];
    }

    private static void WriteChildren(Utf8JsonWriter w, Node node)
    {
        // Children are kept as a list in insertion order, so JSON keys follow the row's cell
        // order.
        foreach (var (key, child) in node.Children)
        {
            w.WritePropertyName(key);
            if (child.IsLeaf)
            {
                WriteCell(w, child.Leaf!.Value);
            }
            else
            {
                w.WriteStartObject();
                WriteChildren(w, child);
                w.WriteEndObject();
            }
        }
    }

    private static void WriteCell(Utf8JsonWriter w, EgressCell cell)
    {
        // Absent cells never reach here because BuildTree skips them. A present null cell is
        // written as JSON null.
        if (cell.IsNull || cell.Value is null)
        {
            w.WriteNullValue();
            return;
        }
        switch (cell.Value)
        {
            case double d: WriteFinite(w, d); break;
            case float f: WriteFinite(w, f); break;
            case long l: w.WriteNumberValue(l); break;
            case int i: w.WriteNumberValue(i); break;
            case bool b: w.WriteBooleanValue(b); break;
            // The DateTime is written through Utf8JsonWriter's ISO 8601 formatting; for UTC values
            // this includes the Z suffix.
            case DateTime t: w.WriteStringValue(t); break;
            case string s: w.WriteStringValue(s); break;
            // Other value types fall back to ToString(), which uses the current culture.
            default: w.WriteStringValue(cell.Value.ToString()); break;
        }
    }

    private static void WriteFinite(Utf8JsonWriter w, double d)
    {
        // JSON has no NaN or Infinity, so non-finite values become null rather than making the
        // writer throw.
        if (double.IsFinite(d)) w.WriteNumberValue(d);
        else w.WriteNullValue();
    }

    private static void WriteFinite(Utf8JsonWriter w, float f)
    {
        if (float.IsFinite(f)) w.WriteNumberValue(f);
        else w.WriteNullValue();
    }

    /// <summary>
    /// A node is either a leaf holding a cell or a branch holding an ordered list of children,
    /// never both; lookups are linear, which suits the small fan-out.
    /// </summary>
    private sealed class Node
    {
        private List<KeyValuePair<string, Node>>? _children;
        public EgressCell? Leaf { get; private init; }
        public bool IsLeaf => Leaf is not null;
        public IReadOnlyList<KeyValuePair<string, Node>> Children => _children ?? (IReadOnlyList<KeyValuePair<string, Node>>)Array.Empty<KeyValuePair<string, Node>>();

        public Node? FindChild(string key)
        {
            if (_children is null)
            {
                return null;
            }
            foreach (var (k, node) in _children)
            {
                if (k == key)
                {
                    return node;
                }
            }
            return null;
        }

        public Node GetOrAddBranch(string key)
        {
            var existing = FindChild(key);
            if (existing is not null)
            {
                return existing;
            }
            var child = new Node();
            (_children ??= new List<KeyValuePair<string, Node>>()).Add(new KeyValuePair<string, Node>(key, child));
            return child;
        }

        public bool SetLeaf(string key, EgressCell cell)
        {
            if (FindChild(key) is not null)
            {
                return false;
            }
            (_children ??= new List<KeyValuePair<string, Node>>()).Add(new KeyValuePair<string, Node>(key, new Node { Leaf = cell }));
            return true;
        }
    }
}

/// <summary>
/// Driver-neutral wire-value decoder for the native egress read-back surface. It turns a
/// drained <see cref="Selravo.Atlas.Shared.Ingestion.ValueRowSetDto"/> into the
/// <see cref="EgressRowSet"/> that each driver's pipeline renders.
/// </summary>
public static class EgressRowSetDecoder
{
    /// <summary>Decodes one answer into rows. `InstanceUri` is filled from the DTO's per-row
    /// identities only for a type-based stream; any other stream ignores the array.
    /// When there is no Present mask, every column decodes as present. A mask marks each
    /// column that it does not flag as absent. Watermark and anchor ticks decode as UTC;
    /// out-of-range ticks decode to null.</summary>
    public static EgressRowSet Decode(Selravo.Atlas.Shared.Ingestion.ValueRowSetDto dto, EgressSubscription subscription)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(subscription);
        var rowCount = dto.Rows.RowCount;
        // a null Columns array decodes to zero columns instead of throwing.
        var wireColumns = dto.Rows.Columns ?? Array.Empty<Selravo.Atlas.Shared.Ingestion.Column>();
        var columns = new EgressColumn[wireColumns.Length];
        for (var c = 0; c < wireColumns.Length; c++)
        {
            columns[c] = new EgressColumn(ColumnName(wireColumns[c]), ColumnType(wireColumns[c]));
        }
        var perRowInstances = subscription.Mode is SubscriptionMode.Type
            or SubscriptionMode.TypeProperty;
        var present = dto.Present;
        var rows = new EgressRow[rowCount];
        for (var r = 0; r < rowCount; r++)
        {
            var cells = new EgressCell[wireColumns.Length];
            for (var c = 0; c < wireColumns.Length; c++)
            {
                var col = wireColumns[c];
                var isNull = IsNullAt(col, r);
                // absent source cell: nothing decodes, Value is null.
                var isPresent = present is null || (c < present.Length && present[c]);
                object? value = isPresent && !isNull ? ValueAt(col, r) : null;
                cells[c] = new EgressCell(columns[c].PropertyUri, columns[c].Type, isPresent, isNull, value);
            }
            var instanceUri = perRowInstances ? UriAt(dto.InstanceUris, r) : null;
            var watermarks = dto.Watermarks;
            DateTime? watermark = watermarks is null || r >= watermarks.Length ? null : TryDecodeUtcTicks(watermarks[r]);
            // an out-of-range anchor tick falls back to null instead of throwing.
            var anchors = dto.Anchors;
            DateTime? anchor = anchors is null || r >= anchors.Length ? null : TryDecodeUtcTicks(anchors[r]);
            rows[r] = new EgressRow(instanceUri, watermark, anchor, cells);
        }
        return new EgressRowSet(columns, rows);
    }

    private static string? UriAt(string[]? uris, int r) => uris is null || r >= uris.Length ? null : uris[r];

    private static DateTime? TryDecodeUtcTicks(long ticks) =>
        ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks
            ? new DateTime(ticks, DateTimeKind.Utc)
            : null;

    private static bool IsNullAt(Selravo.Atlas.Shared.Ingestion.Column col, int r) => col switch
    {
        Selravo.Atlas.Shared.Ingestion.DoubleColumn c => NullFlag(c.Nulls, r),
        Selravo.Atlas.Shared.Ingestion.LongColumn c => NullFlag(c.Nulls, r),
        Selravo.Atlas.Shared.Ingestion.StringColumn c => NullFlag(c.Nulls, r),
        Selravo.Atlas.Shared.Ingestion.BoolColumn c => NullFlag(c.Nulls, r),
        Selravo.Atlas.Shared.Ingestion.DateTimeColumn c => NullFlag(c.Nulls, r),
        Selravo.Atlas.Shared.Ingestion.FloatColumn c => NullFlag(c.Nulls, r),
        Selravo.Atlas.Shared.Ingestion.IntColumn c => NullFlag(c.Nulls, r),
        _ => true,
    };

    private static bool NullFlag(bool[]? nulls, int r) => nulls is not null && r < nulls.Length && nulls[r];

    private static object? ValueAt(Selravo.Atlas.Shared.Ingestion.Column col, int r) => col switch
    {
        Selravo.Atlas.Shared.Ingestion.DoubleColumn c => r < c.Values.Length ? c.Values[r] : null,
        Selravo.Atlas.Shared.Ingestion.LongColumn c => r < c.Values.Length ? c.Values[r] : null,
        Selravo.Atlas.Shared.Ingestion.StringColumn c => r < c.Values.Length ? c.Values[r] : null,
        Selravo.Atlas.Shared.Ingestion.BoolColumn c => r < c.Values.Length ? c.Values[r] : null,
        Selravo.Atlas.Shared.Ingestion.DateTimeColumn c => r < c.Ticks.Length ? TryDecodeUtcTicks(c.Ticks[r]) : null,
        Selravo.Atlas.Shared.Ingestion.FloatColumn c => r < c.Values.Length ? c.Values[r] : null,
        Selravo.Atlas.Shared.Ingestion.IntColumn c => r < c.Values.Length ? c.Values[r] : null,
        _ => null,
    };

    private static string ColumnName(Selravo.Atlas.Shared.Ingestion.Column col) => col switch
    {
        Selravo.Atlas.Shared.Ingestion.DoubleColumn c => c.Name,
        Selravo.Atlas.Shared.Ingestion.LongColumn c => c.Name,
        Selravo.Atlas.Shared.Ingestion.StringColumn c => c.Name,
        Selravo.Atlas.Shared.Ingestion.BoolColumn c => c.Name,
        Selravo.Atlas.Shared.Ingestion.DateTimeColumn c => c.Name,
        Selravo.Atlas.Shared.Ingestion.FloatColumn c => c.Name,
        Selravo.Atlas.Shared.Ingestion.IntColumn c => c.Name,
        _ => string.Empty,
    };

    // the Float and Int wire carriers get their own EgressColumnType rather than being
    // collapsed into Double/Long.
    private static EgressColumnType ColumnType(Selravo.Atlas.Shared.Ingestion.Column col) => col switch
    {
        Selravo.Atlas.Shared.Ingestion.DoubleColumn => EgressColumnType.Double,
        Selravo.Atlas.Shared.Ingestion.LongColumn => EgressColumnType.Long,
        Selravo.Atlas.Shared.Ingestion.StringColumn => EgressColumnType.String,
        Selravo.Atlas.Shared.Ingestion.BoolColumn => EgressColumnType.Bool,
        Selravo.Atlas.Shared.Ingestion.DateTimeColumn => EgressColumnType.DateTime,
        Selravo.Atlas.Shared.Ingestion.FloatColumn => EgressColumnType.Float,
        Selravo.Atlas.Shared.Ingestion.IntColumn => EgressColumnType.Int,
        _ => EgressColumnType.String,
    };

}
