using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Connect.Sql.Core;

/// <summary>
/// Order-independent fingerprint: FNV-1a per row, summed across rows (commutative, so
/// scan order cannot matter). Count is exact; the sum guards against
/// replacement-equal-count via a delete+insert of distinct values.
/// </summary>
internal static class RowSetHasher
{
    private const ulong FnvOffset = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;
    private const ulong NullSentinel = 0x9E3779B97F4A7C15UL; // marks a null cell

    public static (long Count, long Sum) Hash(CompoundRowSet rows)
    {
        int count = rows.RowCount;
        ulong sum = 0;
        for (int r = 0; r < count; r++)
        {
            ulong h = FnvOffset;
            for (int c = 0; c < rows.Columns.Length; c++)
            {
                // Mixing in c + 1 means the same value in column 0 and column 1 hashes
                // differently, so swapped cells change the fingerprint.
                Mix(ref h, (ulong)(c + 1)); // Positional: column order is part of the value.
                HashCell(ref h, rows.Columns[c], r);
            }
            // The sum wraps on overflow. Row order does not matter, but two identical rows add the
            // same hash twice, so duplicates still count.
            sum += h; // Commutative combine across rows.
        }
        // The wrapped ulong is reinterpreted as long; values above long.MaxValue come out
        // negative.
        return (count, (long)sum);
    }

    private static void HashCell(ref ulong h, Column col, int r)
    {
        switch (col)
        {
            case IntColumn i:
                // A null mixes in a fixed sentinel instead of whatever the value slot holds, so
                // the stale value behind a null cannot affect the hash.
                if (i.Nulls is { } ni && ni[r]) Mix(ref h, NullSentinel);
                else Mix(ref h, unchecked((ulong)i.Values[r]));
                break;
            case LongColumn l:
                if (l.Nulls is { } nl && nl[r]) Mix(ref h, NullSentinel);
                else Mix(ref h, unchecked((ulong)l.Values[r]));
                break;
            case FloatColumn f:
                if (f.Nulls is { } nf && nf[r]) Mix(ref h, NullSentinel);
                else Mix(ref h, BitConverter.SingleToUInt32Bits(f.Values[r]));
                break;
            case DoubleColumn d:
                if (d.Nulls is { } nd && nd[r]) Mix(ref h, NullSentinel);
                else Mix(ref h, BitConverter.DoubleToUInt64Bits(d.Values[r]));
                break;
            case BoolColumn b:
                if (b.Nulls is { } nb && nb[r]) Mix(ref h, NullSentinel);
                else Mix(ref h, b.Values[r] ? 1UL : 2UL);
                break;
            case DateTimeColumn t:
                if (t.Nulls is { } nt && nt[r]) Mix(ref h, NullSentinel);
                else Mix(ref h, unchecked((ulong)t.Ticks[r]));
                break;
            case StringColumn s:
                if (s.Nulls is { } ns && ns[r]) Mix(ref h, NullSentinel);
                else MixString(ref h, s.Values[r]);
                break;
            default:
                // Unknown column type: fold type identity only (count still exact).
                Mix(ref h, (ulong)col.GetType().GetHashCode());
                break;
        }
    }

    private static void Mix(ref ulong h, ulong data)
    {
        h ^= data;
        h *= FnvPrime;
    }

    private static void MixString(ref ulong h, string s)
    {
        foreach (var ch in s)
        {
            h ^= ch;
            h *= FnvPrime;
        }
        // Fold the length as well, so the string's end is part of the value.
        h ^= (ulong)s.Length;
        h *= FnvPrime;
    }
}
