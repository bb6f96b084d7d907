namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// The exception and every cause beneath it.
/// </summary>
public static class ExceptionChain
{
    /// <summary>
    /// The exception and every cause beneath it — inner exceptions and, depth-first, the members of
    /// an <see cref="AggregateException"/> — so a message buried two wrappers deep stays visible,
    /// each exception once.
    /// </summary>
    public static IEnumerable<Exception> Walk(Exception? failure)
    {
        if (failure is null)
        {
            yield break;
        }

        // Reference equality prevents exceptions that override Equals from being merged, and it
        // yields an exception shared by two branches, or one in a cycle, only once.
        var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<Exception>();
        pending.Push(failure);

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!seen.Add(current))
            {
                continue;
            }

            yield return current;

            if (current is AggregateException aggregate)
            {
                // The members are pushed in reverse so the first member is popped first, keeping
                // their order.
                for (var i = aggregate.InnerExceptions.Count - 1; i >= 0; i--)
                {
                    pending.Push(aggregate.InnerExceptions[i]);
                }
            }
            else if (current.InnerException is { } inner)
            {
                // An AggregateException's InnerException is already one of its members, so only
                // non-aggregate exceptions follow this link.
                pending.Push(inner);
            }
        }
    }
}
