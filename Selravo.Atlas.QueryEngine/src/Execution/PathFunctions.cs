/*
 * Holds a path as node and relationship lists, and offers functions that read it from untyped
 * values, returning null for anything that is not a path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Execution;

public sealed class PathRef
{
    public IReadOnlyList<EntityRef> Nodes { get; }
    public IReadOnlyList<EdgeRef> Relationships { get; }

    public PathRef(IReadOnlyList<EntityRef> nodes, IReadOnlyList<EdgeRef> relationships)
    {
        Nodes = nodes;
        Relationships = relationships;
    }

    /// <summary>
    /// Length counts relationships, not nodes: a path through three nodes and two relationships has
    /// length 2.
    /// </summary>
    public int Length => Relationships.Count;
}

public static class PathFunctions
{
    public static object Nodes(object value)
    {
        // Each call builds a new List<object>, so changes to the result don't reach the path's own
        // lists.
        if (value is PathRef p) return p.Nodes.Select(n => (object)n).ToList();
        return null;
    }

    public static object Relationships(object value)
    {
        if (value is PathRef p) return p.Relationships.Select(r => (object)r).ToList();
        return null;
    }

    public static object Length(object value)
    {
        // Polymorphic length — dispatches by runtime type.
        if (value is PathRef p) return (long)p.Length;
        if (value is string s) return (long)s.Length;
        if (value is System.Collections.IEnumerable e) return (long)e.Cast<object>().Count();
        return null;
    }
}
