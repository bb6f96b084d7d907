/*
 * Aggregate state holders: Init resets an instance, Accumulate takes one value per row and Result
 * reads the total. CreateNew returns a fresh instance of the same kind, so each group can own its
 * state. Every kind except count-star and collect ignores null inputs.
 */
namespace Selravo.Atlas.QueryEngine.Execution.Operators;

public class CountAggregator : IAggregator
{
    private long _count;
    public void Init() => _count = 0;
    /// <summary>
    /// Only non-null values are counted, unlike CountStarAggregator.
    /// </summary>
    public void Accumulate(object? value) { if (value is not null) _count++; }
    public object? Result => _count;
    public IAggregator CreateNew() => new CountAggregator();
}

public class CountStarAggregator : IAggregator
{
    private long _count;
    public void Init() => _count = 0;
    public void Accumulate(object? value) => _count++;
    public object? Result => _count;
    public IAggregator CreateNew() => new CountStarAggregator();
}

public class SumAggregator : IAggregator
{
    private double _sum;
    public void Init() => _sum = 0;
    /// <summary>
    /// The sum is always a double, so integer inputs 2 and 3 give 5.0, and with no non-null input
    /// the result is 0.
    /// </summary>
    public void Accumulate(object? value) { if (value is not null) _sum += Convert.ToDouble(value); }
    public object? Result => _sum;
    public IAggregator CreateNew() => new SumAggregator();
}

public class AvgAggregator : IAggregator
{
    private double _sum;
    private long _count;
    public void Init() { _sum = 0; _count = 0; }
    public void Accumulate(object? value)
    {
        if (value is not null) { _sum += Convert.ToDouble(value); _count++; }
    }
    /// <summary>
    /// Without any non-null input the result is null rather than a division by zero, and values 1,
    /// 2 and 4 give 7 / 3.
    /// </summary>
    public object? Result => _count > 0 ? _sum / _count : null;
    public IAggregator CreateNew() => new AvgAggregator();
}

public class MinAggregator : IAggregator
{
    private object? _min;
    private bool _hasValue;
    public void Init() { _min = null; _hasValue = false; }
    public void Accumulate(object? value)
    {
        if (value is null) return;
        // _hasValue lets the first non-null value win without a comparison, and the strict
        // comparison keeps the first-seen value on ties.
        if (!_hasValue || CompareValues(value, _min) < 0)
        {
            _min = value;
            _hasValue = true;
        }
    }
    public object? Result => _min;
    public IAggregator CreateNew() => new MinAggregator();
    // Numbers of different types, for example an int and a double, compare as doubles.
    internal static int CompareValues(object a, object? b) =>
        b is not null && a.GetType() != b.GetType() && ComparisonHelper.IsNumeric(a) && ComparisonHelper.IsNumeric(b)
            ? Convert.ToDouble(a).CompareTo(Convert.ToDouble(b))
            : Comparer<object>.Default.Compare(a, b);
}

public class MaxAggregator : IAggregator
{
    private object? _max;
    private bool _hasValue;
    public void Init() { _max = null; _hasValue = false; }
    public void Accumulate(object? value)
    {
        if (value is null) return;
        // Uses MinAggregator.CompareValues, so an int 3 and a double 2.5 compare as 3.0 against
        // 2.5, and 3 becomes the maximum.
        if (!_hasValue || MinAggregator.CompareValues(value, _max) > 0)
        {
            _max = value;
            _hasValue = true;
        }
    }
    public object? Result => _max;
    public IAggregator CreateNew() => new MaxAggregator();
}

public class CollectAggregator : IAggregator
{
    /// <summary>
    /// The list stays null until Init runs, so Init must precede Accumulate, and null inputs are
    /// kept as list items.
    /// </summary>
    private List<object?> _list = null!;
    public void Init() => _list = [];
    public void Accumulate(object? value) => _list.Add(value);
    public object? Result => _list;
    public IAggregator CreateNew() => new CollectAggregator();
}
