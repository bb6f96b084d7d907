/*
 * Untyped list helpers that return null instead of throwing when the input is null or of an
 * unsupported kind. Collections are read through non-generic IEnumerable, and counts come back as
 * long.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Execution;

public static class ListFunctions
{
    public static object Size(object value)
    {
        if (value is null) return null;
        // Strings are matched before IEnumerable, so their size comes from Length.
        if (value is string s) return (long)s.Length;
        if (value is IEnumerable e) return (long)e.Cast<object>().Count();
        return null;
    }

    public static object Head(object value)
    {
        if (value is null) return null;
        if (value is IEnumerable e) return e.Cast<object>().FirstOrDefault();
        return null;
    }

    public static object Tail(object value)
    {
        if (value is null) return null;
        // An empty or one-item sequence yields an empty list, not null.
        if (value is IEnumerable e) return e.Cast<object>().Skip(1).ToList();
        return null;
    }

    public static object Last(object value)
    {
        if (value is null) return null;
        if (value is IEnumerable e) return e.Cast<object>().LastOrDefault();
        return null;
    }

    public static object Range(object start, object end, object step)
    {
        if (start is null || end is null) return null;
        var s = Convert.ToInt64(start);
        var e = Convert.ToInt64(end);
        var st = step is null ? 1L : Convert.ToInt64(step);
        // A zero step would never advance, so it yields an empty list.
        if (st == 0) return new List<object>();

        var result = new List<object>();
        if (st > 0)
        {
            // Bounds are inclusive: Range(1, 10, 3) gives 1, 4, 7, 10 and Range(5, 1, -2) gives 5,
            // 3, 1, while a step pointing away from end gives an empty list.
            for (var i = s; i <= e; i += st) result.Add(i);
        }
        else
        {
            for (var i = s; i >= e; i += st) result.Add(i);
        }
        return result;
    }
}
