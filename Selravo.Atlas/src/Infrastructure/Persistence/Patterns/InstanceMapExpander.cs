using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Atlas.Infrastructure.DataStore;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

/// <summary>
/// Pure expander — translates a parsed <see cref="InstanceMapDefinition"/> into concrete
/// <see cref="ExpandedInstance"/> records ready for <see cref="EntityInstanceBuilder"/>
/// to materialise.
///
/// Three modes (mode-detection precedence: Rowset &gt; StaticTemplate &gt; Singleton):
///   - <see cref="ExpandSingleton"/>        — single map[] datum per entry
///   - <see cref="ExpandStaticTemplate"/>   — multi-value map[] data produces strip instances by index
///   - <see cref="ExpandRowsetTemplate"/>   — sources: block → CompoundRowSet iteration (async only, via <see cref="ExpandAsync"/>)
/// </summary>
public static partial class InstanceMapExpander
{
    /// <summary>Expand a sequence of definitions. Convenience over <see cref="Expand"/>.</summary>
    public static IEnumerable<ExpandedInstance> ExpandAll(IEnumerable<InstanceMapDefinition> definitions)
        => definitions.SelectMany(Expand);

    /// <summary>Expand a single definition according to its detected mode.</summary>
    public static IEnumerable<ExpandedInstance> Expand(InstanceMapDefinition definition)
    {
        var mode = DetectMode(definition);
        return mode switch
        {
            InstanceMapMode.Singleton => ExpandSingleton(definition),
            InstanceMapMode.StaticTemplate => ExpandStaticTemplate(definition),
            InstanceMapMode.RowsetTemplate => ExpandRowsetTemplate(definition),
            _ => ExpandSingleton(definition),
        };
    }

    /// <summary>Mode-detection logic per catalog spec §3.2.</summary>
    public static InstanceMapMode DetectMode(InstanceMapDefinition definition)
    {
        // Sources win over map data, so a definition with both a sources block and multi-value map
        // data is always treated as rowset.
        if (definition.Sources is { Count: > 0 })
            return InstanceMapMode.RowsetTemplate;

        if (definition.Map is { Count: > 0 })
        {
            foreach (var entry in definition.Map)
            {
                // One multi-value entry is enough to switch the whole definition to
                // static-template mode.
                if (DataParser.IsMultiValue(entry.Data))
                    return InstanceMapMode.StaticTemplate;
            }
        }

        return InstanceMapMode.Singleton;
    }

    /// <summary>
    /// Mode (1): single instance from the definition's map[]. Each map[].data contains a
    /// single value (or no multi-value markers); placeholders resolve to the singleton
    /// value.
    /// </summary>
    private static IEnumerable<ExpandedInstance> ExpandSingleton(InstanceMapDefinition def)
    {
        var fieldValues = new Dictionary<string, string>();
        if (def.Map is not null)
        {
            foreach (var entry in def.Map)
            {
                // Single-valued: take the first (or only) value of the parsed Data.
                var parsed = DataParser.Parse(entry.Data);
                // Only the first parsed value is kept, so any extra values in a singleton entry
                // are ignored.
                fieldValues[entry.Name] = parsed[0];
            }
        }

        yield return CreateInstance(def, fieldValues);
    }

    /// <summary>
    /// Mode (2): N instances per definition. Each map[].data contains value1 | value2 | …;
    /// instance k gets the k-th value, modulo length when wrap is true.
    /// Instance count = max length across all multi-valued map[] entries.
    /// </summary>
    private static IEnumerable<ExpandedInstance> ExpandStaticTemplate(InstanceMapDefinition def)
    {
        // Parse every entry once. Each entry contributes its own parsed value list.
        var map = def.Map;
        if (map is null || map.Count == 0) yield break;

        var parsedEntries = new List<(string Name, List<string> Values, bool Wrap)>();
        foreach (var entry in map)
        {
            parsedEntries.Add((entry.Name, DataParser.Parse(entry.Data), entry.Wrap));
        }

        if (parsedEntries.Count == 0) yield break;

        // Instance count = max number of parsed values across all entries.
        var instanceCount = parsedEntries.Max(e => e.Values.Count);

        for (int i = 0; i < instanceCount; i++)
        {
            var fieldValues = new Dictionary<string, string>();
            foreach (var (name, values, wrap) in parsedEntries)
            {
                fieldValues[name] = ResolveValueAtIndex(values, i, wrap);
            }
            yield return CreateInstance(def, fieldValues);
        }
    }

    /// <summary>
    /// I-T5 R3a — async variant of <see cref="Expand"/> that hits
    /// <paramref name="fetcher"/> for rowset-mode (<c>sources:</c> block) definitions.
    /// Singleton / multi-value static-template modes delegate to the synchronous
    /// path so callers can route every definition through one async-aware loop.
    ///
    /// Resulting <see cref="ExpandedInstance"/> records carry the FIELD VALUES
    /// directly (matching the singleton / multi-value code paths), so
    /// <see cref="EntityInstanceBuilder.BuildFromExpanded"/> consumes them
    /// unchanged.
    /// </summary>
    internal static async ValueTask<IReadOnlyList<ExpandedInstance>> ExpandAsync(
        InstanceMapDefinition definition,
        RowsetFetcher fetcher,
        ILogger? log = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(fetcher);
        log ??= NullLogger.Instance;

        var mode = DetectMode(definition);
        // Only rowset mode needs the fetcher; the other modes run synchronously and are
        // materialised into a list here.
        if (mode != InstanceMapMode.RowsetTemplate)
        {
            // Sync paths — singleton and static-template don't do I/O.
            return [.. Expand(definition)];
        }

        return await ExpandRowsetTemplateAsync(definition, fetcher, log, ct);
    }

    /// <summary>
    /// I-T5 R3b — rowset-template expansion. Resolves the single source
    /// declared via <c>map[].data</c> references, fetches it, optionally applies
    /// the source's transforms, then materialises one
    /// <see cref="ExpandedInstance"/> per surviving row.
    ///
    /// V1 scope: at most ONE source per definition. The parser already enforces
    /// this for the JsonSource+timeSeries path under the
    /// "pick one source family per definition" rule; surfacing it here as
    /// a secondary sanity check keeps behaviour deterministic when the rule is
    /// violated by a YAML hand-edit.
    /// </summary>
    private static async ValueTask<IReadOnlyList<ExpandedInstance>> ExpandRowsetTemplateAsync(
        InstanceMapDefinition def,
        RowsetFetcher fetcher,
        ILogger log,
        CancellationToken ct)
    {
        if (def.Sources is null || def.Sources.Count == 0)
        {
            // No sources block — nothing to expand.
            return [];
        }

        // 1. Identify the single source referenced from map[].data.
        var referencedSources = def.Map is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : def.Map
                .Where(e => MapDataReferenceParser.ContainsReference(e.Data))
                .SelectMany(e => MapDataReferenceParser.References(e.Data).Select(r => r.Source))
                .ToHashSet(StringComparer.Ordinal);

        // The set deduplicates, so several map entries referencing one source still count as one
        // source.
        if (referencedSources.Count > 1)
        {
            // V1: multi-source definitions are deferred (each source spawns its
            // own pipeline; the parser path doesn't currently support that).
            throw new InvalidOperationException(
                $"Definition '{def.Id}' references multiple sources from map[] which is not " +
                $"supported in v1. Sources referenced: {string.Join(", ", referencedSources.OrderBy(s => s, StringComparer.Ordinal))}.");
        }

        // SingleOrDefault is safe here because the set has at most one element after the check
        // above; null means no entry references a source.
        var primarySource = referencedSources.SingleOrDefault();
        if (primarySource is null)
        {
            // No map[] entry references any source — degenerate config. Log & fall
            // back to literals-only. Each map[] entry is treated as a literal.
            log.LogWarning(
                "Definition '{Id}' has a sources block but no map[].data references it. " +
                "Producing one instance using literal data only.",
                def.Id);
            // Fallback produces exactly one instance whose field values are the raw data strings,
            // with no reference interpolation.
            return [CreateInstance(def, BuildLiteralFieldValues(def))];
        }

        if (!def.Sources.TryGetValue(primarySource, out var sourceDef))
        {
            // Shouldn't be reachable — I-B14 already enforces declared-or-orphan.
            throw new InvalidOperationException(
                $"Definition '{def.Id}' references undeclared source '{primarySource}' from map[]. " +
                "I-B14 should have rejected this configuration.");
        }

        // 2. Fetch the source rowset via the consumer-supplied callback.
        var raw = await fetcher.FetchAsync(sourceDef.BindingPath, ct);
        // An empty fetch yields no instances at all, not a single literal instance.
        if (raw.RowCount == 0)
        {
            log.LogWarning(
                "transforms.{Source}: connector returned 0 rows from binding path '{Path}'.",
                primarySource, sourceDef.BindingPath);
            return [];
        }

        // 3. Resolve + apply transforms.
        var compiledTransforms = (sourceDef.Transforms ?? new())
            .ToDictionary(
                kv => kv.Key,
                kv => new Regex(kv.Value.Regex),
                StringComparer.Ordinal);

        var transformed = TransformsEngine.Apply(raw, compiledTransforms, primarySource, log);
        if (transformed.RowCount == 0)
        {
            log.LogWarning(
                "transforms.{Source}: 0 rows survived after transforms (binding path '{Path}', original row count {OriginalCount}).",
                primarySource, sourceDef.BindingPath, raw.RowCount);
            return [];
        }

        // 4. For each surviving row, build ExpandedInstance with placeholders resolved.
        // Column lookup by name for the placeholder resolution closure — avoid O(n2).
        var columnLookup = new Dictionary<string, Column>(StringComparer.Ordinal);
        foreach (var c in transformed.Columns)
            columnLookup[CompoundRowSetHelpers.GetColumnName(c)] = c;

        var expanded = new List<ExpandedInstance>(transformed.RowCount);
        for (int rowIndex = 0; rowIndex < transformed.RowCount; rowIndex++)
        {
            var fieldValues = new Dictionary<string, string>(StringComparer.Ordinal);
            if (def.Map is not null)
            {
                for (var i = 0; i < def.Map.Count; i++)
                {
                    var entry = def.Map[i];
                    string resolved;
                    if (MapDataReferenceParser.ContainsReference(entry.Data))
                    {
                        // Interpolate: `[source, columnName]` → live cell value.
                        // Unknown references fall through as literal text so missing
                        // columns surface visibly on the materialised instance
                        // rather than silently disappearing.
                        int capturedRow = rowIndex; // closure capture
                        resolved = MapDataReferenceParser.Interpolate(
                            entry.Data,
                            (src, col) =>
                            {
                                // Returning null for another source or an unknown column keeps the
                                // reference text visible in the result.
                                if (!string.Equals(src, primarySource, StringComparison.Ordinal))
                                    return null;
                                if (!columnLookup.TryGetValue(col, out var c))
                                    return null;
                                var v = CompoundRowSetHelpers.ReadCellAsString(c, capturedRow);
                                // A present column with an empty cell becomes an empty string,
                                // distinct from the unresolved case above.
                                return v ?? string.Empty;
                            });
                    }
                    else
                    {
                        resolved = entry.Data;
                    }
                    fieldValues[entry.Name] = resolved;
                }
            }
            expanded.Add(CreateInstance(def, fieldValues));
        }

        return expanded;
    }

    /// <summary>
    /// Fallback helper — when a definition has a <c>sources:</c> block but no
    /// <c>map[].data</c> reference to any of them, materialise an instance from
    /// the literal map[] values (each data string treated as opaque).
    /// </summary>
    private static Dictionary<string, string> BuildLiteralFieldValues(InstanceMapDefinition def)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (def.Map is not null)
        {
            foreach (var entry in def.Map)
                values[entry.Name] = entry.Data;
        }
        return values;
    }

    /// <summary>
    /// Synchronous rowset mode — yields nothing.
    /// </summary>
    /// <remarks>
    /// Rowset expansion lives behind the async entry point <see cref="ExpandAsync"/>
    /// and the consumer-supplied <see cref="RowsetFetcher"/> callback. The sync
    /// <see cref="Expand"/> overload yields nothing for rowset-mode definitions because
    /// fetch+transform is fundamentally async — callers that hit this path
    /// rather than awaiting <see cref="ExpandAsync"/> are doing
    /// something they shouldn't.
    /// </remarks>
    private static IEnumerable<ExpandedInstance> ExpandRowsetTemplate(InstanceMapDefinition def)
    {
        // Sync no-op — kept so DetectMode-driven dispatch in Expand() doesn't
        // explode for definitions that hit Rowset mode. Callers should use
        // ExpandAsync() instead.
        yield break;
    }

    /// <summary>
    /// Index-based value resolution per spec §4 (option a). Exact when arrays length-match;
    /// wrap-cyclic when length-mismatched and wrap=true; clamp-to-last otherwise.
    /// </summary>
    internal static string ResolveValueAtIndex(List<string> values, int index, bool wrap)
    {
        // Entries shorter than the instance count reach the fallback below; an entry as long as
        // the maximum is always read directly.
        if (index < values.Count) return values[index];
        // Clamp-to-last example: values ["a","b"], index 3 gives "b"; with wrap it gives index 3 %
        // 2 = 1, also "b", while index 2 gives "a" with wrap and "b" without. An empty list has no
        // value at index zero, so both branches expect at least one value.
        return wrap ? values[index % values.Count] : values[^1];
    }

    private static ExpandedInstance CreateInstance(
        InstanceMapDefinition def,
        Dictionary<string, string> fieldValues)
    {
        // The instance id uses the non-optional interpolation, so a missing id template is not
        // tolerated and an unknown field name throws.
        var id = InterpolatePlaceholders(def.InstanceId, fieldValues);

        var instance = new ExpandedInstance
        {
            Id = id,
            InstanceType = def.Type,
            Label = InterpolateOptionalPlaceholders(def.Label, fieldValues),
            FieldValues = new Dictionary<string, string>(fieldValues),
            SourceEndpoint = InterpolateOptionalPlaceholders(def.Source, fieldValues),
            TargetEndpoint = InterpolateOptionalPlaceholders(def.Target, fieldValues),
        };

        if (def.Properties is not null)
        {
            foreach (var (propName, strategyEntries) in def.Properties)
            {
                instance.Properties[propName] = ExpandStrategyEntries(strategyEntries, fieldValues);
            }
        }

        return instance;
    }

    /// <summary>
    /// Expands a list of declarative <see cref="PropertyStrategyEntry"/> records into
    /// <see cref="ExpandedStrategyInterval"/>s. List shape preserves upstream's multi-interval
    /// PropertyStrategy support; in v1 the parser produces a singleton list (matching today's
    /// single-interval schema), but the engine downstream iterates lists.
    /// </summary>
    private static List<ExpandedStrategyInterval> ExpandStrategyEntries(
        List<PropertyStrategyEntry> entries,
        Dictionary<string, string> fieldValues)
    {
        var result = new List<ExpandedStrategyInterval>(entries.Count);
        foreach (var entry in entries)
        {
            IReadOnlyDictionary<string, IReadOnlyList<ExpandedStrategyInterval>>? expandedMembers = null;
            if (entry.Members is { Count: > 0 })
            {
                var membersDict = new Dictionary<string, IReadOnlyList<ExpandedStrategyInterval>>(entry.Members.Count);
                foreach (var (memberKey, memberEntries) in entry.Members)
                {
                    // Members recurse with the same field values, so nested strategies interpolate
                    // against the parent instance.
                    membersDict[memberKey] = ExpandStrategyEntries(memberEntries, fieldValues);
                }
                expandedMembers = membersDict;
            }

            result.Add(new ExpandedStrategyInterval(
                StrategyType: entry.Type,
                ValidFromTicks: ParseValidFrom(entry.ValidFrom),
                BindingPath: entry.BindingPath is null ? null : InterpolatePlaceholders(entry.BindingPath, fieldValues),
                Value: NormaliseStrategyValue(entry.Value, fieldValues),
                FunctionUri: entry.FunctionUri,
                Arguments: entry.Arguments?.Select(a => new ExpandedStrategyArgument(
                    a.Type, a.Parameter, a.Order,
                    Convert.ToString(a.Value, CultureInfo.InvariantCulture), a.PropertyUri, a.InstanceUri)).ToList(),
                Members: expandedMembers,
                InstanceUri: entry.InstanceUri is null ? null : InterpolatePlaceholders(entry.InstanceUri, fieldValues),
                PropertyUri: entry.PropertyUri));
        }
        return result;
    }

    /// <summary>
    /// Normalises a parsed strategy <c>value:</c> for consumption by the runtime engine:
    /// <list type="bullet">
    /// <item><c>null</c> → returned as-is.</item>
    /// <item><c>string</c> → interpolated via <see cref="InterpolatePlaceholders"/>.</item>
    /// <item><see cref="System.Text.Json.JsonElement"/> → unboxed to the natural CLR type
    /// (<see cref="string"/>, <see cref="long"/>, <see cref="double"/>, <see cref="bool"/>,
    /// <see cref="List{Object}"/>, <see cref="Dictionary{TKey,TValue}"/>) with placeholder
    /// interpolation applied to nested string leaves. Required because YamlDotNet 17 hands
    /// JSON-flow collections (<c>{…}</c>/<c>[…]</c>) back as <c>JsonElement</c>
    /// (per OBS-5 in I-T1 ledger).</item>
    /// <item>Anything else (already-CLR scalar from primitive YAML) → returned unchanged.</item>
    /// </list>
    /// </summary>
    private static object? NormaliseStrategyValue(object? raw, Dictionary<string, string> fieldValues)
    {
        switch (raw)
        {
            case null:
                return null;
            case string s:
                return InterpolatePlaceholders(s, fieldValues);
            case JsonElement je:
                return UnboxJsonElement(je, fieldValues);
            default:
                return raw;
        }
    }

    /// <summary>
    /// Recursively unboxes a <see cref="System.Text.Json.JsonElement"/> into its natural
    /// CLR type. String leaves go through <see cref="InterpolatePlaceholders"/>; collections
    /// recurse (objects into a <see cref="Dictionary{TKey,TValue}"/> with ordinal string keys,
    /// arrays into a <see cref="List{Object}"/>). Numbers prefer <see cref="long"/> when
    /// integral, otherwise <see cref="double"/> — matching what the engine's
    /// <c>object</c>-typed value slot expects.
    /// </summary>
    private static object? UnboxJsonElement(JsonElement je, Dictionary<string, string> fieldValues)
    {
        switch (je.ValueKind)
        {
            case JsonValueKind.String:
                return InterpolatePlaceholders(je.GetString() ?? "", fieldValues);
            case JsonValueKind.Number:
                // Integral numbers become long; others, and integers beyond the long range, become
                // double.
                return je.TryGetInt64(out var l) ? l : je.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Null:
                return null;
            case JsonValueKind.Object:
                var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
                foreach (var p in je.EnumerateObject())
                    dict[p.Name] = UnboxJsonElement(p.Value, fieldValues);
                return dict;
            case JsonValueKind.Array:
                var list = new List<object?>();
                foreach (var item in je.EnumerateArray())
                    list.Add(UnboxJsonElement(item, fieldValues));
                return list;
            default:
                // Any other kind is kept as its raw JSON text.
                return je.GetRawText();
        }
    }

    /// <summary>
    /// Parses an ISO-8601 timestamp from a strategy's <c>validFrom:</c>. Falls back to
    /// <see cref="DateTime.MinValue"/> when omitted or unparseable. Does NOT interpolate
    /// placeholders.
    /// </summary>
    private static long ParseValidFrom(string? validFrom)
    {
        // Empty or unparseable timestamps both map to the minimum ticks, so the interval applies
        // from the earliest time.
        if (string.IsNullOrEmpty(validFrom)) return DateTime.MinValue.Ticks;
        // Input without an offset is taken as UTC, and input with one is converted to UTC before
        // ticks are read.
        if (!DateTime.TryParse(validFrom, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
            return DateTime.MinValue.Ticks;
        return dt.Ticks;
    }

    /// <summary>
    /// Interpolates <c>[name]</c> and <c>[name, fmt]</c> placeholders in a nullable template.
    /// Returns null when the template is null.
    /// </summary>
    internal static string? InterpolateOptionalPlaceholders(
        string? template, Dictionary<string, string> fieldValues)
        => template is null ? null : InterpolatePlaceholders(template, fieldValues);

    /// <summary>
    /// Interpolates <c>[fieldName]</c> and <c>[fieldName, format]</c> placeholders in a template
    /// string. Throws <see cref="InvalidOperationException"/> for unresolved field references
    /// (fail-fast per OI-RQ6).
    /// </summary>
    internal static string InterpolatePlaceholders(
        string template, Dictionary<string, string> fieldValues)
    {
        return PlaceholderRegex().Replace(template, match =>
        {
            var fieldName = match.Groups[1].Value;
            // The format is trimmed so "[n,  0000 ]" and "[n,0000]" behave the same.
            var format = match.Groups[2].Success ? match.Groups[2].Value.Trim() : null;

            // Every matched placeholder must name a map entry; an unknown name throws rather than
            // leaving the bracket text in the output.
            if (!fieldValues.TryGetValue(fieldName, out var value))
            {
                throw new InvalidOperationException(
                    $"Placeholder references undefined map entry: [{fieldName}] in template: {template}");
            }

            return format is null ? value : ApplyFormat(value, format);
        });
    }

    /// <summary>
    /// Applies a format descriptor with optional alpha prefix. Grammar: <c>[alpha]spec</c>.
    /// Examples:
    /// <c>0000</c>     → zero-pad number
    /// <c>S0000</c>    → alpha=S, number=0000
    /// The spec after the alpha prefix is passed to the numeric ToString as-is; values
    /// that don't parse as numbers are returned unchanged.
    /// </summary>
    internal static string ApplyFormat(string value, string format)
    {
        int i = 0;
        while (i < format.Length && char.IsLetter(format[i])) i++;
        var alpha = format[..i];
        var numberSpec = format[i..];

        // A format made only of letters, such as "S", has no number spec and leaves the value
        // untouched, without the prefix.
        if (string.IsNullOrEmpty(numberSpec)) return value;
        // decimal.TryParse uses the current culture here, so a value's decimal separator is read
        // per that culture; non-numeric values such as "A" pass through unchanged.
        if (!decimal.TryParse(value, out var num)) return value;

        // Integral values are formatted as int so a spec like "0000" pads "7" to "0007"; with
        // "S0000" the result is "S0007". An integral value outside the int range is formatted as
        // long, or as decimal beyond that.
        if (num == Math.Truncate(num) && num >= int.MinValue && num <= int.MaxValue)
            return alpha + ((int)num).ToString(numberSpec);
        if (num == Math.Truncate(num) && num >= long.MinValue && num <= long.MaxValue)
            return alpha + ((long)num).ToString(numberSpec);
        // A fractional value keeps decimal precision with the same spec, e.g. "2.5" with "0.0"
        // gives "2.5" and with "S000" gives "S002" or "S003" per the numeric rounding of ToString.
        return alpha + num.ToString(numberSpec);
    }

    /// <summary>
    /// Group 1 is a word-character field name, group 2 an optional format after a comma; "[Idx,
    /// S0000]" matches name "Idx" and format "S0000". Names with spaces or hyphens never match and
    /// stay as literal text.
    /// </summary>
    [GeneratedRegex(@"\[(\w+)(?:,\s*([^\]]+))?\]")]
    private static partial Regex PlaceholderRegex();
}
