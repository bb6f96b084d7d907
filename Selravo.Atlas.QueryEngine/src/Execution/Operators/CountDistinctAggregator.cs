/*
 * Counts the distinct non-null values fed to it, comparing them by their CypherValues key string,
 * and reports the count as a boxed long. Null values are ignored. CreateNew returns an instance
 * with its own empty set, so groups do not share state.
 */
using System.Runtime.CompilerServices;

namespace Selravo.Atlas.QueryEngine.Execution.Operators;

public class CountDistinctAggregator : IAggregator
{
    private readonly HashSet<string> _seen = new();

    public void Init()
    {
        _seen.Clear();
    }

    public void Accumulate(object? value)
    {
        if (value != null)
            _seen.Add(ToDistinctKey(value));
    }

    public object Result => (long)_seen.Count;

    public IAggregator CreateNew() => new CountDistinctAggregator();

    private static string ToDistinctKey(object value)
    {
        return CypherValues.ToKeyString(value);
    }
}
