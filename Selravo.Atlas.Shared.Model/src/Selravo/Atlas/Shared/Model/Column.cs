using System;

namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Typed SoA column. Dense T[] array indexed by entity row id.
/// Type known at compile time — accessed by ComponentRegistry.GetColumn&lt;T&gt; cast.
/// asSpan() returns T[] contiguous data for SIMD/vectorized computation.
/// isNull tracks rows that have never been assigned.
/// </summary>
public class Column<T> : IColumn
{
    private T[] _data;
    private bool[] _hasValue;
    private int _count;

    /// <summary>Access raw backing array — for DataProcessor via ComponentRegistry.</summary>
    public T[] Data => _data;
    public int Count => _count;
    public int Capacity => _data.Length;
    public Type ElementType => typeof(T);

    /// <summary>Number of times the backing array has been reallocated. Compare before/after a burst to verify zero growth during steady state.</summary>
    public int GrowthCount { get; private set; }

    public Column(int initialCapacity = 1024)
    {
        _data = new T[initialCapacity];
        _hasValue = new bool[initialCapacity];
        _count = 0;
    }

    public void EnsureCapacity(int minCapacity)
    {
        if (_data.Length >= minCapacity) return;

        // Doubling keeps appends amortized. A larger request jumps straight to it, so growing 1024
        // to 5000 gives 5000, not 2048.
        int newCapacity = Math.Max(_data.Length * 2, minCapacity);

        var newData = new T[newCapacity];
        // Only the first _count rows are copied. Values set past Count with Set are lost on
        // growth.
        Array.Copy(_data, newData, _count);
        var newHasValue = new bool[newCapacity];
        Array.Copy(_hasValue, newHasValue, _count);

        _data = newData;
        _hasValue = newHasValue;
        // Counts only real reallocations; the early return above leaves it unchanged.
        GrowthCount++;
    }

    public int AddEntry()
    {
        // Growth happens only when the next row would fall outside the array, so a row id stays
        // valid across later appends.
        if (_count >= _data.Length)
            EnsureCapacity(Math.Max(_data.Length * 2, _count + 1));
        return _count++;
    }

    /// <summary>Read typed value. Returns the stored (or default) value without checking the null state.</summary>
    public T Get(int row) => _data[row];

    /// <summary>Set typed value at graph row. Marks row as non-null.</summary>
    public void Set(int row, T value)
    {
        // No bounds check against Count. Any row under Capacity is accepted, including rows not
        // yet handed out by AddEntry.
        _data[row] = value;
        _hasValue[row] = true;
    }

    /// <summary>Return a span over the live portion of the typed array for SIMD/vectorized access.</summary>
    public ReadOnlySpan<T> AsSpan() => _data.AsSpan(0, _count);

    /// <summary>True if row has never been assigned.</summary>
    public bool IsNull(int row) => !_hasValue[row];

    /// <summary>Clear row to null state.</summary>
    public void SetNull(int row)
    {
        // Resets the slot to default so a cleared reference-type row does not keep its old object
        // alive.
        _data[row] = default!;
        _hasValue[row] = false;
    }

    /// <summary>Read as boxed object — for DataProcessor via IColumn, reflection, API serialization.
    /// Returns null if row is null.</summary>
    public object? GetBoxed(int row) => _hasValue[row] ? (object?)_data[row] : null;

    /// <summary>Set from boxed object — for DataProcessor via IColumn.
    /// Pass null to clear to null state.</summary>
    public void SetBoxed(int row, object? value)
    {
        if (value == null) { SetNull(row); return; }
        // A value of exactly T is stored unconverted. Any other type goes through
        // Convert.ChangeType, which throws for types without an IConvertible conversion, such as a
        // string that does not parse.
        _data[row] = value is T t ? t : (T)Convert.ChangeType(value, typeof(T));
        _hasValue[row] = true;
    }
}
