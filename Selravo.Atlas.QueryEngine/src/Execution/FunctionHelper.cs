using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Execution;

/// <summary>
/// Helper for Cypher function calls.
/// </summary>
public static class FunctionHelper
{
    // Aggregates are handled by ReducerRegistry via ProjectAggregator;
    // id/labels/type/startNode/endNode remain here as entity-domain scalars.

    public static int? Id(object? value)
        => value is EntityRef e ? e.EntityId
         : value is EdgeRef { EdgeEntityId: >= 0 } edge ? edge.EdgeEntityId
         : null;

    /// <summary>
    /// #139: labels(entity) returns a single-element list holding the archetype's full
    /// name (its IRI), so archetypes whose names share a trailing segment stay distinct.
    /// </summary>
    public static object? Labels(object? value, ExecutionContext ctx)
    {
        if (value is EntityRef e)
        {
            var (archetype, _) = ctx.World.GetEntity(e.EntityId);
            // The full IRI is used rather than the trailing segment, so two archetypes ending in
            // ":Person" stay distinct.
            return new List<string> { archetype.Name };
        }
        return null;
    }

    /// <summary>
    /// <c>n:label1:label2</c> predicate. True iff the value is an EntityRef whose archetype
    /// lies in the subclass subtree of every archetype named in the labels list, so a
    /// query for a parent label also matches instances of its subclasses.
    /// </summary>
    public static bool HasLabels(object? value, string[] labels, ExecutionContext ctx)
    {
        if (value is not EntityRef e) return false;
        foreach (var label in labels)
        {
            // An unknown label makes the whole predicate false; an empty labels array makes it
            // true for any EntityRef.
            var target = ctx.World.FindArchetypeByLabel(label);
            if (target == null) return false;

            bool contains = false;
            foreach (var a in ctx.World.GetSubclassSubtree(target.Id))
            {
                // The match uses the ArchetypeId stored in the reference, not a fresh world
                // lookup.
                if (a.Id == e.ArchetypeId) { contains = true; break; }
            }
            if (!contains) return false;
        }
        return true;
    }

    public static object? Type(object? value, ExecutionContext ctx)
        => value is EdgeRef edge ? ctx.World.GetRelTypeName(edge.TypeId) : null;

    /// <summary>
    /// <c>orx:entityId(entity)</c> (#102) — returns the canonical URI string of a node or
    /// reified edge. Returns null when the entity has no registered URI.
    /// </summary>
    public static object? EntityUri(object? value, ExecutionContext ctx)
    {
        var entityId = value switch
        {
            EntityRef e => e.EntityId,
            EdgeRef { EdgeEntityId: >= 0 } er => er.EdgeEntityId,
            _ => -1,
        };
        if (entityId < 0) return null;
        // A registered URI is read through TryGetUri here, while the virtual property reads the
        // @entity:Uri column.
        return ctx.World.TryGetUri(entityId, out var uri) ? uri : null;
    }

    public static object? StartNode(object? value, ExecutionContext ctx)
    {
        if (value is EdgeRef edge)
        {
            // The location is looked up at call time so the returned reference carries the node's
            // current archetype and row.
            var loc = ctx.World.GetLocation(edge.SourceId);
            return new EntityRef(edge.SourceId, loc.ArchetypeId, loc.Row);
        }
        return null;
    }

    public static object? EndNode(object? value, ExecutionContext ctx)
    {
        if (value is EdgeRef edge)
        {
            var loc = ctx.World.GetLocation(edge.TargetId);
            return new EntityRef(edge.TargetId, loc.ArchetypeId, loc.Row);
        }
        return null;
    }

    public static object? Properties(object? value, ExecutionContext ctx)
    {
        if (value is EntityRef e)
        {
            var (archetype, row) = ctx.World.GetEntity(e.EntityId);
            var result = new Dictionary<string, object?>();
            // Node reads use the row from the world lookup, as does the edge branch below.
            foreach (var (name, propValue) in NodePropertyReader.ReadEntries(ctx.World, archetype, row))
                result[name] = propValue;
            return result;
        }

        if (value is EdgeRef { EdgeEntityId: >= 0 } er)
        {
            var (archetype, row) = ctx.World.GetEntity(er.EdgeEntityId);
            var result = new Dictionary<string, object?>();
            foreach (var (name, propValue) in NodePropertyReader.ReadEntries(ctx.World, archetype, row))
                result[name] = propValue;
            return result;
        }

        return null;
    }

    public static object? Keys(object? value, ExecutionContext ctx)
    {
        if (value is EntityRef e)
        {
            var (archetype, _) = ctx.World.GetEntity(e.EntityId);
            // Keys come from the archetype schema only, so they are listed even when the row holds
            // no value.
            return NodePropertyReader.ReadKeys(ctx.World, archetype).ToList();
        }

        if (value is EdgeRef { EdgeEntityId: >= 0 } er)
        {
            var (archetype, _) = ctx.World.GetEntity(er.EdgeEntityId);
            return NodePropertyReader.ReadKeys(ctx.World, archetype).ToList();
        }

        return null;
    }

    /// <summary>
    /// Cypher <c>toString(value)</c>. Renders any non-null value via <see cref="object.ToString"/>;
    /// returns null only for null input. Entity references and compound rows fall back to their
    /// type name when no explicit ToString override exists.
    /// </summary>
    public static string? CypherToString(object? value) => value?.ToString();

    /// <summary>
    /// #508: relative-time resolver. Reads from the QueryNowUtc DateTime the executor
    /// plumbs through <c>ExecutionContext</c> at query entry. Forms accepted:
    /// <list type="bullet">
    ///   <item><c>relative()</c> — current time, no offset</item>
    ///   <item><c>relative(offset)</c> — current time + offset</item>
    ///   <item><c>relative(anchor, offset)</c> — anchor + offset</item>
    /// </list>
    /// </summary>
    public static DateTime UtcNow(ExecutionContext ctx) => ctx.QueryNowUtc;

    /// <summary>
    /// This form anchors at QueryNowUtc, so every call in a query shares one "now".
    /// </summary>
    public static DateTime? Relative(string? offset, ExecutionContext ctx)
        => Relative((DateTime?)ctx.QueryNowUtc, offset, ctx);

    /// <summary>
    /// #534: <c>relative(offset)</c> with a runtime-deferred offset variable. Routes
    /// through the same evaluation path as the literal form once the offset is read
    /// as a string; non-string offset values surface as null at eval time.
    /// </summary>
    public static object? Relative(object? offset, ExecutionContext ctx)
    {
        if (offset is not string s) return null;
        return Relative((DateTime?)ctx.QueryNowUtc, s, ctx);
    }

    /// <summary>
    /// Cypher relative() — (anchor, offset). Anchor is a tick value (matching LTM storage),
    /// offset is a relative-time expression string. Returns the resolved tick, or null if
    /// the anchor is null or the offset cannot be parsed.
    /// </summary>
    public static long? Relative(long? anchor, string? offset, ExecutionContext ctx)
    {
        if (anchor is null || offset is null) return null;
        // Anchor ticks are taken as UTC as they are.
        var anchorUtc = new DateTime(anchor.Value, DateTimeKind.Utc);
        return RelativeTimeParser.TryApply(anchorUtc, offset, out var result)
            ? result.Ticks
            : null;
    }

    /// <summary>
    /// Cypher-facing relative(). Takes a DateTime anchor (DateTime literal/property);
    /// returns the resolved DateTime. Coerces unspecified-kind anchors to UTC defensively.
    /// </summary>
    public static DateTime? Relative(DateTime? anchor, string? offset, ExecutionContext ctx)
    {
        if (anchor is null || offset is null) return null;
        // SpecifyKind relabels the value without converting it, so a local-kind anchor keeps its
        // wall-clock digits.
        var anchorUtc = DateTime.SpecifyKind(anchor.Value, DateTimeKind.Utc);
        return RelativeTimeParser.TryApply(anchorUtc, offset, out var result) ? result : null;
    }

    /// <summary>
    /// #534: <c>relative(anchor, offset)</c> with a runtime-deferred offset.
    /// Anchor stays the bind-time-resolved value (variable, property, or ISO literal);
    /// offset is the variable form. A null anchor, a non-string or unparsable offset, or an
    /// anchor that can't be coerced to ticks yields null.
    /// </summary>
    public static object? Relative(object? anchor, object? offset, ExecutionContext ctx)
    {
        if (anchor is null || offset is not string s) return null;
        // A long anchor is handled as raw ticks and returns ticks; other anchors return a
        // DateTime.
        if (anchor is long tick) return Relative((long?)tick, s, ctx);
        var anchorTicks = XsdCoercion.TicksFrom(anchor);
        if (!anchorTicks.HasValue) return null;
        var anchorUtc = new DateTime(anchorTicks.Value, DateTimeKind.Utc);
        return RelativeTimeParser.TryApply(anchorUtc, s, out var result) ? result : null;
    }

    /// <summary>
    /// Cypher <c>toFloat(value)</c>. Parses a string with invariant culture (so "123.45" parses
    /// regardless of host locale) or converts a numeric input to double.
    /// Returns null for unparseable strings and for non-convertible inputs rather than
    /// throwing mid-query.
    /// </summary>
    public static double? ToFloat(object? value)
    {
        if (value == null) return null;
        // Invariant culture keeps "123.45" from being read as 12345 on hosts using ',' decimals.
        if (value is string s)
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
        try { return Convert.ToDouble(value); }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    /// <summary>
    /// Cypher <c>toInteger(value)</c>. Parses a string with invariant culture or converts a numeric
    /// input to long; fractional values are truncated toward zero ("2.7" and 2.7 give 2).
    /// Returns null for unparseable strings and for non-convertible inputs rather than
    /// throwing mid-query.
    /// </summary>
    public static long? ToInteger(object? value)
    {
        if (value == null) return null;
        if (value is string s)
        {
            if (long.TryParse(s, System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out var l))
                return l;
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out var d)
                ? ToInteger(d)
                : null;
        }
        try
        {
            return value switch
            {
                double d => (long)Math.Truncate(d),
                float f => (long)Math.Truncate(f),
                decimal m => (long)Math.Truncate(m),
                _ => Convert.ToInt64(value),
            };
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }
}
