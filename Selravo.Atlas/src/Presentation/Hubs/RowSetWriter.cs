using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Presentation.Hubs;

internal static class RowSetWriter
{
    // Wrap one IColumn's single cell into a 1-row Ingestion column, preserving the
    // type AND null structure so upload->download round-trips cleanly: a true SQL
    // NULL re-serializes as an absent/empty cell rather than 0 / the empty string.
    // `row` ≥ 0. For an explicit range the native column type
    // is FORCED from the declared xsd:<T> — never by guessing from the cell value —
    // and coerced via XsdCoercion (PER-CELL try/catch); an un-coercible cell becomes
    // a null cell with the declared type's zero in its slot. Falls back to the
    // inferred switch when no range is declared.
    public static Column SingleCell(string propertyUri, IColumn internalCol, int row, string? xsdRangeUri = null)
    {
        // val is read once and captured by the lambda, so Declared() coerces the same boxed value
        // that the inferred switch would use.
        var val = internalCol.GetBoxed(row);
        if (XsdTypes.IsKnownXsdPrimitive(xsdRangeUri))
            return Declared(propertyUri, xsdRangeUri!, 1, _ => val);
        return val switch
        {
            double d   => new DoubleColumn(propertyUri, null, new[] { d }),
            long l     => new LongColumn(propertyUri, null, new[] { l }),
            string s   => new StringColumn(propertyUri, null, new[] { s }),
            bool b     => new BoolColumn(propertyUri, null, new[] { b }),
            DateTime t => new DateTimeColumn(propertyUri, null, new[] { t.Ticks }),
            float f    => new FloatColumn(propertyUri, null, new[] { f }),
            int i      => new IntColumn(propertyUri, null, new[] { i }),
            null       => SingleNullCell(propertyUri, internalCol, row, xsdRangeUri),
            _          => StringFallback(propertyUri, val.ToString() ?? string.Empty),
        };
    }

    // SQL-NULL single cell: a 1-row column whose native type matches the cell's
    // source column type, with nulls = [true] so the slot serializes as
    // absent/None instead of a typed default zero. When the cell gives no primitive
    // to dispatch on, the column's own CLR element type decides. Under an explicit
    // range (#399) the null is re-typed into the declared xsd CLR arm (mask-preserving).
    public static Column SingleNullCell(string propertyUri, IColumn internalCol, int row, string? xsdRangeUri = null)
    {
        if (XsdTypes.IsKnownXsdPrimitive(xsdRangeUri))
            return Declared(propertyUri, xsdRangeUri!, 1, _ => null);
        var nulls = new[] { true };
        // GetBoxed is called again here. When it returns a value this method builds a null-masked
        // column of that value's type even though a value was present; only a null falls through
        // to the column's element type.
        return internalCol.GetBoxed(row) switch
        {
            double => new DoubleColumn(propertyUri, nulls, new double[1]),
            long => new LongColumn(propertyUri, nulls, new long[1]),
            string => new StringColumn(propertyUri, nulls, new[] { string.Empty }),
            bool => new BoolColumn(propertyUri, nulls, new bool[1]),
            DateTime => new DateTimeColumn(propertyUri, nulls, new long[1]),
            float => new FloatColumn(propertyUri, nulls, new float[1]),
            int => new IntColumn(propertyUri, nulls, new int[1]),
            _ => ResolveCellClrType(internalCol) switch
            {
                Type t when t == typeof(double) => new DoubleColumn(propertyUri, nulls, new double[1]),
                Type t when t == typeof(long) => new LongColumn(propertyUri, nulls, new long[1]),
                Type t when t == typeof(string) => new StringColumn(propertyUri, nulls, new[] { string.Empty }),
                Type t when t == typeof(bool) => new BoolColumn(propertyUri, nulls, new bool[1]),
                Type t when t == typeof(DateTime) => new DateTimeColumn(propertyUri, nulls, new long[1]),
                Type t when t == typeof(float) => new FloatColumn(propertyUri, nulls, new float[1]),
                Type t when t == typeof(int) => new IntColumn(propertyUri, nulls, new int[1]),
                _ => new StringColumn(propertyUri, nulls, new[] { string.Empty }),
            },
        };
    }

    // Single cell from a raw boxed value (the ad-hoc Query Runner results matrix:
    // a value plus its column index, no IColumn wrapper). Preserves double/long/
    // string type; nulls when value is null. Under an explicit range (#399) the
    // null/values are re-typed into the declared xsd CLR arm (mask-preserving).
    public static Column SingleCellFromValue(string propertyUri, object? value, string? xsdRangeUri = null)
    {
        if (XsdTypes.IsKnownXsdPrimitive(xsdRangeUri))
            return Declared(propertyUri, xsdRangeUri!, 1, _ => value);
        return value switch
        {
            double d => new DoubleColumn(propertyUri, null, new[] { d }),
            long l    => new LongColumn(propertyUri, null, new[] { l }),
            string s  => new StringColumn(propertyUri, null, new[] { s }),
            bool b    => new BoolColumn(propertyUri, null, new[] { b }),
            DateTime t => new DateTimeColumn(propertyUri, null, new[] { t.Ticks }),
            float f   => new FloatColumn(propertyUri, null, new[] { f }),
            int i     => new IntColumn(propertyUri, null, new[] { i }),
            null      => AllNullStringColumn(propertyUri, 1),
            _         => new StringColumn(propertyUri, null, new[] { value.ToString() ?? string.Empty }),
        };
    }

    // SQL-NULL single cell, no row index (an out-of-range scalar slot): a 1-row
    // column of the source column's native type with nulls = [true].
    // Under an explicit range (#399) the CLR type is the declared one, not the null probe's ResolveCellClrType.
    public static Column SingleNullCell(string propertyUri, IColumn internalCol, string? xsdRangeUri = null)
    {
        if (XsdTypes.IsKnownXsdPrimitive(xsdRangeUri))
            return Declared(propertyUri, xsdRangeUri!, 1, _ => null);
        var nulls = new[] { true };
        // With no row there is no value to inspect, so the type comes only from the Column<T> base
        // chain; a column not derived from Column<T> resolves to object and ends as a string null.
        var t = ResolveCellClrType(internalCol);
        if (t == typeof(double))   return new DoubleColumn(propertyUri, nulls, new double[1]);
        if (t == typeof(long))     return new LongColumn(propertyUri, nulls, new long[1]);
        if (t == typeof(string))   return new StringColumn(propertyUri, nulls, new[] { string.Empty });
        if (t == typeof(bool))     return new BoolColumn(propertyUri, nulls, new bool[1]);
        if (t == typeof(DateTime)) return new DateTimeColumn(propertyUri, nulls, new long[1]);
        if (t == typeof(float))    return new FloatColumn(propertyUri, nulls, new float[1]);
        if (t == typeof(int))      return new IntColumn(propertyUri, nulls, new int[1]);
        return new StringColumn(propertyUri, nulls, new[] { string.Empty });
    }

    // Gather a subset of rows into one equivalence-class column, marking the SQL
    // NULLs. A source cell that IsNull becomes a real NULL (nulls[i] = true with a
    // zero default slot) instead of its sentinel (false/0/0.0/""), which would
    // otherwise serialize as a concrete value and confuse crossfilter grouping.
    // The DateTime case carries ticks; MQL converts ticks↔epoch downstream.
    public static Column MultiRow(string propertyUri, IColumn internalCol, int[] rowIndices, string? xsdRangeUri = null)
    {
        // Under an EXPLICIT range whose CLR type differs from the column's element
        // type, the column is forced to the declared xsd CLR type through the
        // Declared() cast path (XsdCoercion, per-cell try/catch, mask-preserving).
        // A column already of the declared CLR type keeps its per-type arm.
        if (XsdTypes.IsKnownXsdPrimitive(xsdRangeUri) && internalCol.ElementType != XsdTypes.GetColumnClrType(xsdRangeUri))
            return Declared(propertyUri, xsdRangeUri!, rowIndices.Length, i => internalCol.GetBoxed(rowIndices[i]));
        // Dispatch is on the runtime column type, so a Column<long> that reaches here under a
        // dateTime range already has the declared CLR type and skips Declared(). The guarded long
        // arm must stay above the plain long arm or those values would go out as a LongColumn
        // instead of ticks.
        return internalCol switch
        {
            Column<double> c => GatherDouble(propertyUri, c, rowIndices),
            Column<long> c when xsdRangeUri == "http://www.w3.org/2001/XMLSchema#dateTime" => GatherTicksAsDateTime(propertyUri, c, rowIndices),
            Column<long> c => GatherLong(propertyUri, c, rowIndices),
            Column<string> c => GatherString(propertyUri, c, rowIndices),
            Column<bool> c => GatherBool(propertyUri, c, rowIndices),
            Column<DateTime> c => GatherDateTime(propertyUri, c, rowIndices),
            Column<float> c => GatherFloat(propertyUri, c, rowIndices),
            Column<int> c => GatherInt(propertyUri, c, rowIndices),
            _ => GatherBoxed(propertyUri, internalCol, rowIndices),
        };
    }

    // Gather an equivalence class whose source is a boxed object[] (the selravo-extract
    // row-set family pivot — the source row-set has no typed IColumn). Mirrors
    // MultiRow's column-type branching for object[] sources. A null/missing value,
    // or a present-but-non-primitive boxed value, becomes a real NULL.
    public static Column MultiRowFromValues(string name, IReadOnlyList<object?> values, string? xsdRangeUri = null)
    {
        // #399: an explicit range forces the column type — same pure Declared() path
        // as MultiRow (mask-preserving, per-cell try/catch) instead of inferring it
        // from the first non-null value below.
        if (XsdTypes.IsKnownXsdPrimitive(xsdRangeUri))
            return Declared(name, xsdRangeUri!, values.Count, i => values[i]);
        // Only the first non-null value picks the type; any later value of another CLR type is
        // masked null. For example, [1.0, 2L] gives a DoubleColumn of [1.0, null].
        object? firstNonNull = null;
        for (int i = 0; i < values.Count; i++)
            if (values[i] != null) { firstNonNull = values[i]; break; }
        return firstNonNull switch
        {
            double => GatherValuesDouble(name, values),
            long => GatherValuesLong(name, values),
            string => GatherValuesString(name, values),
            bool => GatherValuesBool(name, values),
            DateTime => GatherValuesDateTime(name, values),
            float => GatherValuesFloat(name, values),
            int => GatherValuesInt(name, values),
            _ => AllNullStringColumn(name, values.Count),
        };
    }

    // ── Declared-type cast path (explicit category-operation range, #399) ───────────
    // Each cell is coerced with XsdCoercion.ToColumn(raw, range) into a native column
    // typed to exactly the declared xsd CLR type. A cell whose coercion fails
    // (PER-CELL try/catch) or whose result is not of that type becomes a null cell
    // with the type's zero in its slot, so an upstream-null row is never a confident
    // 0/false/epoch.

    private static Column Declared(string name, string xsdRangeUri, int count, Func<int, object?> cellAt)
    {
        // Captured by the local Cells<T>, which may assign it. Each case must call Cells before
        // constructing the column, since reading nulls earlier would always see null.
        bool[]? nulls = null;
        switch (xsdRangeUri)
        {
            case "http://www.w3.org/2001/XMLSchema#double":
                var dbl = Cells(0.0);
                return new DoubleColumn(name, nulls, dbl);
            case "http://www.w3.org/2001/XMLSchema#float":
                var flt = Cells(0f);
                return new FloatColumn(name, nulls, flt);
            case "http://www.w3.org/2001/XMLSchema#int":
            // xsd:integer is narrowed to the int arm, so an integer value outside the Int32 range
            // fails coercion and becomes a null cell.
            case "http://www.w3.org/2001/XMLSchema#integer":
                var i32 = Cells(0);
                return new IntColumn(name, nulls, i32);
            case "http://www.w3.org/2001/XMLSchema#long":
                var i64 = Cells(0L);
                return new LongColumn(name, nulls, i64);
            case "http://www.w3.org/2001/XMLSchema#boolean":
                var bln = Cells(false);
                return new BoolColumn(name, nulls, bln);
            case "http://www.w3.org/2001/XMLSchema#dateTime":
                // Ticks, same as the per-type DateTime arm; the processor maps
                // ticks<->epoch downstream.
                var ticks = Cells(0L);
                return new DateTimeColumn(name, nulls, ticks);
            // An unlisted but known primitive range lands here as a string column, and any coerced
            // value that is not a string is masked null.
            default:
                var str = Cells(string.Empty);
                return new StringColumn(name, nulls, str);
        }

        // Per-cell coerce into a T[] (T = the column's element type). A failed or
        // mistyped cell => mask set, nullSlot in its slot.
        T[] Cells<T>(T nullSlot)
        {
            var values = new T[count];
            for (int i = 0; i < count; i++)
            {
                object? coerced;
                // cellAt runs inside the try, so a failing read is isolated to its own cell only
                // if it throws one of the three filtered exception types. Any other exception
                // propagates and aborts the whole column.
                try { coerced = XsdCoercion.ToColumn(cellAt(i), xsdRangeUri); }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { coerced = null; } // per-cell isolation
                // The result must already be exactly T; a coercion that returns a different CLR
                // type (for example long for an int range) is masked as null rather than converted
                // here.
                if (coerced is T t) values[i] = t;
                else
                {
                    // The mask is allocated only on the first failing cell, so a fully coerced
                    // column keeps nulls == null. Every constructor in this file accepts that as
                    // "no nulls".
                    nulls ??= new bool[count];
                    nulls[i] = true;
                    values[i] = nullSlot;
                }
            }
            return values;
        }
    }

    private static DateTimeColumn GatherTicksAsDateTime(string name, Column<long> col, int[] indices)
    {
        // The long values are already ticks and pass through unchanged; the column is only
        // retagged as DateTime.
        var data = GatherCells(col, indices, v => v, out var nulls);
        return new DateTimeColumn(name, nulls, data);
    }

    // ── typed shared primitives (backing the per-type arms and the shared helpers) ──

    private static TOut[] GatherCells<T, TOut>(Column<T> col, int[] indices, Func<T, TOut> map, out bool[]? nulls, TOut nullSlot = default!)
    {
        var data = new TOut[indices.Length];
        nulls = null;
        for (int i = 0; i < indices.Length; i++)
        {
            int src = indices[i];
            // A present-but-null cell in a non-nullable backing column is represented by
            // a non-null sentinel in Data (e.g. ""), so it must NOT masquerade as an
            // empty-string value — honor the authoritative nulls[] mask too.
            if (col.IsNull(src) || col.Data[src] is null)
            {
                nulls ??= new bool[indices.Length];
                nulls[i] = true;
                // For string the caller passes string.Empty as nullSlot, so the slot never holds a
                // null reference; value types get default(T).
                data[i] = nullSlot;
            }
            else
            {
                data[i] = map(col.Data[src]);
            }
        }
        return data;
    }

    private static DoubleColumn GatherDouble(string name, Column<double> col, int[] indices)
    {
        var data = GatherCells(col, indices, v => v, out var nulls);
        return new DoubleColumn(name, nulls, data);
    }

    private static LongColumn GatherLong(string name, Column<long> col, int[] indices)
    {
        var data = GatherCells(col, indices, v => v, out var nulls);
        return new LongColumn(name, nulls, data);
    }

    private static StringColumn GatherString(string name, Column<string> col, int[] indices)
    {
        var data = GatherCells(col, indices, v => v, out var nulls, string.Empty);
        return new StringColumn(name, nulls, data);
    }

    private static BoolColumn GatherBool(string name, Column<bool> col, int[] indices)
    {
        var data = GatherCells(col, indices, v => v, out var nulls);
        return new BoolColumn(name, nulls, data);
    }

    private static DateTimeColumn GatherDateTime(string name, Column<DateTime> col, int[] indices)
    {
        // Ticks are 100 ns units counted from 0001-01-01, so DateTime.MinValue maps to 0, the same
        // value as a masked slot. Only the mask tells the two apart.
        var data = GatherCells(col, indices, v => v.Ticks, out var nulls);
        return new DateTimeColumn(name, nulls, data);
    }

    private static FloatColumn GatherFloat(string name, Column<float> col, int[] indices)
    {
        var data = GatherCells(col, indices, v => v, out var nulls);
        return new FloatColumn(name, nulls, data);
    }

    private static IntColumn GatherInt(string name, Column<int> col, int[] indices)
    {
        var data = GatherCells(col, indices, v => v, out var nulls);
        return new IntColumn(name, nulls, data);
    }

    // Boxed-source gather. GetBoxed returns null for an actual SQL NULL (the source
    // column's null mask is set); those rows become null cells in the output,
    // matching the typed-gather primitives (GatherDouble/Long/...).
    // The runner's Column<double> legally holds a present NaN (a real
    // DuckDB NaN, not a SQL NULL), which is NOT null and is now a valid output (#432 #8).
    private static Column GatherBoxed(string name, IColumn col, int[] indices)
    {
        // Probe the first non-null value, SKIPPING boxed nulls. We must NOT key the column
        // type off the first index alone: if the selected key rows are [null, 42L], taking
        // index[0] (null -> deferred to the all-null string column) mistypes a legitimate
        // Column<long> as a string. A genuine SQL NULL gathers to null via GetBoxed
        // and is skipped here exactly as in GatherValues* below.
        object? firstNonNull = null;
        // This loop walks every index when all rows are null, so an all-null selection costs one
        // full pass before falling through to AllNullStringColumn.
        foreach (var srcIdx in indices)
        {
            var v = col.GetBoxed(srcIdx);
            if (v != null) { firstNonNull = v; break; }
        }
        // Only the first non-null decides the type; later rows of a different boxed type are
        // masked null by the chosen GatherBoxed* arm, not converted. For example, [null, 42L, 3.5]
        // gives a LongColumn with rows 0 and 2 null.
        return firstNonNull switch
        {
            double   => GatherBoxedDouble(name, col, indices),
            long     => GatherBoxedLong(name, col, indices),
            string   => GatherBoxedString(name, col, indices),
            bool     => GatherBoxedBool(name, col, indices),
            DateTime => GatherBoxedDateTime(name, col, indices),
            float    => GatherBoxedFloat(name, col, indices),
            int      => GatherBoxedInt(name, col, indices),
            _        => AllNullStringColumn(name, indices.Length),
        };
    }

    // Boxed-source gather per-type primitives — a mirror of the typed
    // GatherDouble/Long/... above, but reading a boxed value out of the IColumn
    // and treating a null boxed value as a real NULL.

    private static DoubleColumn GatherBoxedDouble(string name, IColumn col, int[] indices)
    {
        var data = new double[indices.Length];
        bool[]? nulls = null;
        for (int i = 0; i < indices.Length; i++)
        {
            // A mask-null row OR a present-but-non-numeric value is NOT a silent 0 —
            // both become an honest SQL NULL. Never parse a bad cell to confident 0.
            if (col.GetBoxed(indices[i]) is double d) data[i] = d;
            else { nulls ??= new bool[indices.Length]; nulls[i] = true; }
        }
        return new DoubleColumn(name, nulls, data);
    }

    private static LongColumn GatherBoxedLong(string name, IColumn col, int[] indices)
    {
        var data = new long[indices.Length];
        bool[]? nulls = null;
        for (int i = 0; i < indices.Length; i++)
        {
            // Present-but-non-numeric is an honest SQL NULL, never a silent 0.
            if (col.GetBoxed(indices[i]) is long l) data[i] = l;
            else { nulls ??= new bool[indices.Length]; nulls[i] = true; }
        }
        return new LongColumn(name, nulls, data);
    }

    private static StringColumn GatherBoxedString(string name, IColumn col, int[] indices)
    {
        var data = new string[indices.Length];
        bool[]? nulls = null;
        for (int i = 0; i < indices.Length; i++)
        {
            // A present-but-null or non-string cell is an honest NULL, NOT an empty
            // string — the whole point of the boxed gather.
            if (col.GetBoxed(indices[i]) is string s) data[i] = s;
            else { nulls ??= new bool[indices.Length]; nulls[i] = true; data[i] = string.Empty; }
        }
        return new StringColumn(name, nulls, data);
    }

    private static BoolColumn GatherBoxedBool(string name, IColumn col, int[] indices)
    {
        var data = new bool[indices.Length];
        bool[]? nulls = null;
        for (int i = 0; i < indices.Length; i++)
        {
            // Present-but-non-bool is an honest SQL NULL, never a silent false.
            if (col.GetBoxed(indices[i]) is bool b) data[i] = b;
            else { nulls ??= new bool[indices.Length]; nulls[i] = true; }
        }
        return new BoolColumn(name, nulls, data);
    }

    private static DateTimeColumn GatherBoxedDateTime(string name, IColumn col, int[] indices)
    {
        var data = new long[indices.Length];
        bool[]? nulls = null;
        for (int i = 0; i < indices.Length; i++)
        {
            // Store ticks; MQL converts ticks↔epoch with its unit factor downstream.
            // Present-but-non-DateTime is an honest SQL NULL, never a silent 0 ticks.
            if (col.GetBoxed(indices[i]) is DateTime dt) data[i] = dt.Ticks;
            else { nulls ??= new bool[indices.Length]; nulls[i] = true; }
        }
        return new DateTimeColumn(name, nulls, data);
    }

    private static FloatColumn GatherBoxedFloat(string name, IColumn col, int[] indices)
    {
        var data = new float[indices.Length];
        bool[]? nulls = null;
        for (int i = 0; i < indices.Length; i++)
        {
            // Present-but-non-numeric is an honest SQL NULL, never a silent 0.
            if (col.GetBoxed(indices[i]) is float f) data[i] = f;
            else { nulls ??= new bool[indices.Length]; nulls[i] = true; }
        }
        return new FloatColumn(name, nulls, data);
    }

    private static IntColumn GatherBoxedInt(string name, IColumn col, int[] indices)
    {
        var data = new int[indices.Length];
        bool[]? nulls = null;
        for (int i = 0; i < indices.Length; i++)
        {
            // Present-but-non-numeric is an honest SQL NULL, never a silent 0.
            if (col.GetBoxed(indices[i]) is int n) data[i] = n;
            else { nulls ??= new bool[indices.Length]; nulls[i] = true; }
        }
        return new IntColumn(name, nulls, data);
    }

    // Gather object[]-source equivalence-class values per type. A null/missing value
    // OR a present-but-non-primitive boxed value (wrong type) become an honest SQL
    // NULL — never a silent 0/empty default. Shared by MultiRowFromValues, which
    // pivots the selravo-extract row-set family.

    private static DoubleColumn GatherValuesDouble(string name, IReadOnlyList<object?> values)
    {
        var data = new double[values.Count];
        bool[]? nulls = null;
        for (int i = 0; i < values.Count; i++)
        {
            // Present-but-wrong-type is NOT a silent 0 — mark it an honest NULL.
            if (values[i] is double d) data[i] = d;
            else { nulls ??= new bool[values.Count]; nulls[i] = true; }
        }
        return new DoubleColumn(name, nulls, data);
    }

    private static LongColumn GatherValuesLong(string name, IReadOnlyList<object?> values)
    {
        var data = new long[values.Count];
        bool[]? nulls = null;
        for (int i = 0; i < values.Count; i++)
        {
            // Present-but-wrong-type is an honest SQL NULL, never a silent 0.
            if (values[i] is long l) data[i] = l;
            else { nulls ??= new bool[values.Count]; nulls[i] = true; }
        }
        return new LongColumn(name, nulls, data);
    }

    private static StringColumn GatherValuesString(string name, IReadOnlyList<object?> values)
    {
        var data = new string[values.Count];
        bool[]? nulls = null;
        for (int i = 0; i < values.Count; i++)
        {
            // Present-but-non-string is an honest NULL, NOT an empty string.
            if (values[i] is string s) data[i] = s;
            else { nulls ??= new bool[values.Count]; nulls[i] = true; data[i] = string.Empty; }
        }
        return new StringColumn(name, nulls, data);
    }

    private static BoolColumn GatherValuesBool(string name, IReadOnlyList<object?> values)
    {
        var data = new bool[values.Count];
        bool[]? nulls = null;
        for (int i = 0; i < values.Count; i++)
        {
            // Present-but-wrong-type is an honest SQL NULL, never a silent false.
            if (values[i] is bool b) data[i] = b;
            else { nulls ??= new bool[values.Count]; nulls[i] = true; }
        }
        return new BoolColumn(name, nulls, data);
    }

    private static DateTimeColumn GatherValuesDateTime(string name, IReadOnlyList<object?> values)
    {
        var data = new long[values.Count];
        bool[]? nulls = null;
        for (int i = 0; i < values.Count; i++)
        {
            // Present-but-wrong-type is an honest SQL NULL, never a silent 0 ticks.
            if (values[i] is DateTime dt) data[i] = dt.Ticks;
            else { nulls ??= new bool[values.Count]; nulls[i] = true; }
        }
        return new DateTimeColumn(name, nulls, data);
    }

    private static FloatColumn GatherValuesFloat(string name, IReadOnlyList<object?> values)
    {
        var data = new float[values.Count];
        bool[]? nulls = null;
        for (int i = 0; i < values.Count; i++)
        {
            // Present-but-wrong-type is an honest SQL NULL, never a silent 0.
            if (values[i] is float f) data[i] = f;
            else { nulls ??= new bool[values.Count]; nulls[i] = true; }
        }
        return new FloatColumn(name, nulls, data);
    }

    private static IntColumn GatherValuesInt(string name, IReadOnlyList<object?> values)
    {
        var data = new int[values.Count];
        bool[]? nulls = null;
        for (int i = 0; i < values.Count; i++)
        {
            // Present-but-wrong-type is an honest SQL NULL, never a silent 0.
            if (values[i] is int n) data[i] = n;
            else { nulls ??= new bool[values.Count]; nulls[i] = true; }
        }
        return new IntColumn(name, nulls, data);
    }

    // All-NULL string column for degenerate cases (empty indices, or an object[]
    // source with no non-null values). An all-null mask keeps these honest.
    private static StringColumn AllNullStringColumn(string name, int count) =>
        new(name, AllTrue(count), EmptyStrings(count));

    private static bool[] AllTrue(int count)
    {
        var a = new bool[count];
        // With count 0 this returns an empty array, which still counts as a non-null mask with
        // zero rows.
        for (int i = 0; i < count; i++) a[i] = true;
        return a;
    }

    private static string[] EmptyStrings(int count)
    {
        var a = new string[count];
        for (int i = 0; i < count; i++) a[i] = string.Empty;
        return a;
    }

    private static StringColumn StringFallback(string propertyUri, string value)
        => new(propertyUri, null, new[] { value });

    // Resolve a column's CLR element type for an honest SQL-NULL 1-row column even
    // when the cell value is null (so there's no value to dispatch on). Walk the
    // runtime type's base chain to the closed Column<T> generic and read its
    // element type. NOT guessing a type from a cell value — the column declares it.
    private static Type ResolveCellClrType(IColumn internalCol)
    {
        // The walk follows BaseType from the runtime type. It finds Column<T> only through
        // inheritance, not through interfaces, so an IColumn that implements the interface without
        // deriving from Column<T> returns object.
        for (Type? t = internalCol.GetType(); t is not null; t = t.BaseType)
        {
            // GetGenericTypeDefinition is safe here because IsGenericType is checked first, and it
            // would throw on a non-generic type.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Column<>))
                return t.GetGenericArguments()[0];
        }
        return typeof(object);
    }
}
