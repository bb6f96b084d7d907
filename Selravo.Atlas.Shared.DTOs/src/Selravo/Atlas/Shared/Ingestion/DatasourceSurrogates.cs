/*
 * Collects the distinct first path segments of a datasource, taking its binding paths before its
 * templates and keeping first-seen order. Primary therefore returns a binding path's segment ahead
 * of any template's segment. Duplicates are dropped by ordinal comparison, and empty paths or
 * empty segments are skipped.
 */
namespace Selravo.Atlas.Shared.Ingestion;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Helpers for datasource surrogate identifiers (first path segment).</summary>
public static class DatasourceSurrogates
{
    /// <summary>Canonical path segment delimiter across Atlas.</summary>
    public const char PathDelimiter = '/';

    public static IReadOnlyList<string> Of(DatasourceDescriptor datasource)
    {
        ArgumentNullException.ThrowIfNull(datasource);
        var surrogates = new List<string>(capacity: 1);
        CollectFirstSegments(datasource.BindingPaths, surrogates);
        CollectFirstSegments(datasource.Templates, surrogates);
        return surrogates;
    }

    public static string? Primary(DatasourceDescriptor datasource)
    {
        var all = Of(datasource);
        // Returns null when no path yields a non-empty segment, including when both lists are
        // null.
        return all.Count > 0 ? all[0] : null;
    }

    public static string FirstSegment(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var idx = path.IndexOf(PathDelimiter);
        // With no delimiter the whole path is returned; "sales/q1" gives "sales", while "/q1"
        // gives an empty string.
        return idx < 0 ? path : path[..idx];
    }

    public static void CollectFirstSegments(IReadOnlyList<string>? paths, List<string> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        if (paths is null)
            return;

        foreach (var path in paths)
        {
            if (string.IsNullOrEmpty(path))
                continue;
            var first = FirstSegment(path);
            // The ordinal check keeps only the first occurrence, so "Sales" and "sales" both stay,
            // and a path with a leading delimiter adds nothing.
            if (first.Length > 0 && !into.Contains(first, StringComparer.Ordinal))
                into.Add(first);
        }
    }
}
