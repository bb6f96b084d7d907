using System.Runtime.CompilerServices;

namespace Selravo.Atlas.QueryEngine.Execution;

/// <summary>
/// Helpers for constructing list values in Cypher expressions.
/// </summary>
internal static class ListHelper
{
    /// <summary>Builds a List&lt;object?&gt; from the element evaluators applied to a row.</summary>
    public static object BuildList(Func<Row, ExecutionContext, object?>[] elements, Row row, ExecutionContext ctx)
    {
        // Elements are evaluated in declared order against the same row.
        var list = new List<object?>(elements.Length);
        foreach (var el in elements)
            list.Add(el(row, ctx));
        return list;
    }
}
