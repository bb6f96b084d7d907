/*
 * Rewrites an old-format trend document, whose "trends" is an array of visual objects, into an
 * id-keyed "trends" object, and adds a current version stamp and a "schemas" map. Up mints an id
 * for each visual and hands it to ConvertVisual. ConvertVisual resolves the folder and converts
 * frames first, because the frame key map that step returns is how band items find their new frame
 * ids. Item references are cloned and rewritten through the migration context, and every schema id
 * they resolve to is collected in one set that Up then writes into "schemas". Fields with no
 * target are dropped and logged as warnings through the shared logger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Core.Configuration.Migration;
using Selravo.Explorer.Migration.Sources;

namespace Selravo.Explorer.Migration.Trends;

/// <summary>
/// v0 (Blazor) <c>trend.json</c> to v1 (React) <c>trends.config</c> migration step.
/// </summary>
/// <param name="visualIdFactory">
/// Test seam: overrides the visual id generator so a test can force a collision and exercise the
/// unique-id retry guard. Defaults to <see cref="VisualId.New"/>.
/// </param>
internal sealed partial class TrendsStep(Func<string>? visualIdFactory = null, ILogger? logger = null) : IDocumentMigration
{
    /// <summary>
    /// Only visual ids go through this factory. Frame, band and item ids always come from their
    /// static New methods, so overriding it changes visual ids alone.
    /// </summary>
    private readonly Func<string> _visualIdFactory = visualIdFactory ?? VisualId.New;
    /// <summary>
    /// Falls back to the no-op logger, so every warning call below can run without a null check.
    /// </summary>
    private readonly ILogger      _logger = logger ?? NullLogger.Instance;

    /// <summary>
    /// Constructor for dependency injection. It chains to the primary constructor with the default
    /// visual id generator and the typed logger.
    /// </summary>
    public TrendsStep(ILogger<TrendsStep> logger) : this(VisualId.New, logger)
    {
    }

    public string TargetConfigFile => "trends.config";

    /// <summary>v0 to v1 step key.</summary>
    public SemVer Version => new(2, 0, 0);

    /// <summary>
    /// Migrates one trend.json root object to the target <c>trends.config</c> shape. Folder
    /// references route through the folders.config id remap, and an unresolvable reference is
    /// dropped to root. Item references route through the context's id remap, folding the v0
    /// binding into the v1 reference shape.
    /// </summary>
    public JsonObject Up(JsonObject root, IMigrationContext ctx)
    {
        // Refuses to re-process a v1 document, which would replace every visual with an empty
        // collection and re-mint fresh trd_ ids.
        JsonNode? existing = JsonCase.Get(root, "trends");
        // Only an object under "trends" is rejected. A missing, null or array value goes on to the
        // conversion below.
        if (existing is JsonObject)
            throw new InvalidOperationException(
                "trends.config v0->v1 invoked on data whose 'trends' is already an id-keyed object - " +
                "refusing to re-migrate (would replace every visual with an empty collection and " +
                "re-mint every trd_ id). The version header was likely lost.");

        // Anything that is not an array (missing, null or a scalar) leaves this null, and the
        // output then carries an empty "trends" object.
        JsonArray? blazorTrends = JsonCase.Get(root, "trends") as JsonArray;

        // One set spans all visuals, so visual ids are unique across the document. The schema set
        // also gathers ids from every visual and every item.
        HashSet<string> assignedIds = new(StringComparer.Ordinal);
        HashSet<string> assignedSchemaIds = new(StringComparer.Ordinal);
        JsonObject result = new();

        if (blazorTrends is not null)
        {
            foreach (JsonNode? node in blazorTrends)
            {
                // Non-object entries are skipped before an id is minted, so they leave no trace in
                // the output.
                if (node is not JsonObject doc) continue;

                string trendId = NextUniqueId(assignedIds);

                result[trendId] = ConvertVisual(doc, trendId, ctx, assignedSchemaIds);
            }
        }

        // The output is built fresh, so no other property of the input root is carried over.
        JsonObject output = new()
        {
            ["version"] = ReleaseVersion.Current.ToJson(),
            ["schemas"] = new JsonObject(),
            ["trends"] = result,
        };

        // "schemas" is filled only after all visuals are converted. Each schema id is stamped with
        // the current release version, and because the set removes duplicates, a schema referenced
        // by many items appears once.
        JsonObject schemas = (JsonObject)output["schemas"]!;
        foreach (string schemaId in assignedSchemaIds)
            schemas[schemaId] = ReleaseVersion.Current.ToJson();

        return output;
    }

    /// <summary>
    /// Tries the exact property name first and then scans for a case-insensitive match. The first
    /// matching key in enumeration order wins, so "title" is found when "Title" is absent.
    /// </summary>
    private static JsonNode? Get(JsonObject? obj, string name)
    {
        if (obj is null) return null;

        if (obj.TryGetPropertyValue(name, out JsonNode? value)) return value;

        foreach (KeyValuePair<string, JsonNode?> kv in obj)
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;

        return null;
    }

    private JsonObject ConvertVisual(JsonObject doc, string trendId, IMigrationContext ctx,
        HashSet<string> schemaIdsRewritten)
    {
        // Frames are converted before bands because ConvertBands needs frameIdMap to translate
        // each item's numeric FrameId into a new frame id.
        JsonNode? folderId = ResolveFolderId(doc, trendId, ctx);
        (JsonObject frames, Dictionary<int, string> frameIdMap) = ConvertFrames(
            Get(doc, "Frames") as JsonObject, trendId);

        JsonObject bands = ConvertBands(Get(doc, "TrendBands") as JsonArray, frameIdMap, trendId, ctx,
            schemaIdsRewritten);
        JsonObject context = ConvertContext(Get(doc, "ContextBands") as JsonArray, trendId, ctx,
            schemaIdsRewritten);

        LogDroppedVisualFields(doc, trendId);

        // Copied nodes such as Title are deep-cloned because a System.Text.Json node that already
        // has a parent cannot be attached to a second one. The display block is a fixed stacked
        // chart for every visual.
        return new JsonObject
        {
            ["name"]     = Get(doc, "Title")?.DeepClone(),
            ["folderId"] = folderId,
            ["frames"]   = frames,
            ["bands"]    = bands,
            ["context"]  = context,
            ["display"]  = new JsonObject { ["layout"] = "stacked", ["view"] = "chart" },
        };
    }

    /// <summary>
    /// Resolves the v0 numeric folder id through the folders.config id remap recorded in the shared
    /// context. Warns once per visual when the remap has no entry for the id and moves the visual to
    /// root.
    /// </summary>
    private JsonNode? ResolveFolderId(JsonObject doc, string trendId, IMigrationContext ctx)
    {
        JsonNode? n = Get(doc, "FolderId");
        // A missing or non-numeric FolderId puts the visual at root without a warning. Only a
        // numeric id that has no remap entry is logged.
        if (n is null || n.GetValueKind() != JsonValueKind.Number) return null;

        // The key is formatted with the invariant culture so it matches the remap keys. For
        // example, 12 becomes "12".
        string old = n.GetValue<int>().ToString(CultureInfo.InvariantCulture);
        string? mapped = ctx.ResolveRemap("folders.config", old);
        if (mapped is not null) return mapped;

        _logger.LogWarning(
            "trends.config v0 to v1: visual '{Visual}' references folderId '{Old}' with no folders.config remap; setting folderId=null (visual moves to root).",
            trendId, old);

        return null;
    }

    /// <summary>
    /// Logs the v0 visual fields that have no v1 equivalent.
    /// </summary>
    private void LogDroppedVisualFields(JsonObject doc, string trendId)
    {
        // Only the presence of Duration is checked. Its value is never read.
        if (Get(doc, "Duration") is not null)
            _logger.LogWarning(
                "trends.config v0 to v1: visual '{Visual}' drops 'Duration' (no v1 consumer).",
                trendId);

        // An empty Map array is dropped silently; only a non-empty one is logged, along with its
        // count.
        if (Get(doc, "Map") is JsonArray { Count: > 0 } map)
            _logger.LogWarning(
                "trends.config v0 to v1: visual '{Visual}' drops 'Map' ({Count} field(s)); band-templating is deferred to Atlas.",
                trendId, map.Count);
    }

    private (JsonObject Frames, Dictionary<int, string> FrameIdMap) ConvertFrames(
        JsonObject? blazorFrames, string trendId)
    {
        JsonObject newFrames = new();
        Dictionary<int, string> frameIdMap = new();
        HashSet<string> assignedFrameIds = new(StringComparer.Ordinal);

        if (blazorFrames is null) return (newFrames, frameIdMap);

        // Sort by the frame's own FrameNumber (the display index), not by the v0 map key or
        // document order.
        List<(string Key, JsonObject Frame)> ordered = blazorFrames
            .Where(kv => kv.Value is JsonObject)
            .Select(kv => (kv.Key, Frame: (JsonObject)kv.Value!))
            .OrderBy(t => Get(t.Frame, "FrameNumber")?.GetValue<int>() ?? int.MaxValue)
            .ToList();

        // Frames without a FrameNumber sort last, at int.MaxValue, and OrderBy is stable, so ties
        // keep document order. The first three frames in that order survive the cap; each later
        // frame is logged and skipped.
        const int maxFrames = 3;
        int frameNumber = 0;

        foreach ((string key, JsonObject frame) in ordered)
        {
            // frameNumber counts kept frames only, so the cap applies to the sorted order and not
            // to raw document positions.
            if (frameNumber >= maxFrames)
            {
                _logger.LogWarning(
                    "trends.config v0 to v1: visual '{Visual}' has more than {Cap} frames; dropping frame '{Frame}' (over cap).",
                    trendId, maxFrames, Get(frame, "Title")?.GetValue<string>() ?? key);

                continue;
            }

            string newFrameId = NextUniqueFrameId(assignedFrameIds);

            // A frame whose key is not an integer is still emitted, but no item can reach it by
            // FrameId. Such items go through the fallback in ResolveFrameId.
            if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int blazorKey))
                frameIdMap[blazorKey] = newFrameId;

            // Without a FrameNumber, the index is the 1-based position among kept frames. For
            // example, the third kept frame gets 3.
            int newIndex = Get(frame, "FrameNumber")?.GetValue<int>() ?? (frameNumber + 1);

            newFrames[newFrameId] = new JsonObject
            {
                ["index"]  = newIndex,
                ["name"]   = Get(frame, "Title")?.DeepClone(),
                ["period"] = ConvertPeriod(frame, trendId),
            };

            frameNumber++;
        }

        return (newFrames, frameIdMap);
    }

    private JsonObject ConvertPeriod(JsonObject frame, string trendId)
    {
        // Precedence: if both Start and End parse, the period is absolute; otherwise, if either
        // relative side is non-blank, it is relative; otherwise a default 1-hour window is seeded.
        DateTime? start = ReadDateTime(Get(frame, "Start"));
        DateTime? end = ReadDateTime(Get(frame, "End"));

        if (start.HasValue && end.HasValue)
        {
            // A reversed window is clamped to zero. For example, a window from 10:00 to 12:30
            // gives 9,000,000 ms, which MsToSpan turns into 150 minute.
            double ms = Math.Max(0d, (end.Value - start.Value).TotalMilliseconds);

            // The start is written as a round-trip UTC string. A value parsed with Unspecified
            // kind is treated as local time by ToUniversalTime.
            return new JsonObject
            {
                ["mode"]     = "absolute",
                ["start"]    = start.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                ["duration"] = MsToSpan(ms),
                ["offset"]   = null,
            };
        }

        string? relStart = Get(frame, "RelativeStart")?.GetValue<string>();
        string? relEnd = Get(frame, "RelativeEnd")?.GetValue<string>();

        // One non-blank side is enough to choose relative mode. The missing side then parses as
        // zero seconds, which means now.
        if (!string.IsNullOrWhiteSpace(relStart) || !string.IsNullOrWhiteSpace(relEnd))
            return ConvertRelativePeriod(relStart, relEnd, trendId);

        _logger.LogWarning(
            "trends.config v0 to v1: visual '{Visual}' has a frame with no Start/End or relative window; seeding a relative 1-hour-ending-now period.",
            trendId);

        return new JsonObject
        {
            ["mode"]     = "relative",
            ["start"]    = null,
            ["duration"] = new JsonObject { ["value"] = 1, ["unit"] = "hour" },
            ["offset"]   = new JsonObject { ["value"] = 0, ["unit"] = "second" },
        };
    }

    /// <summary>
    /// Groups: 1 is an optional clamp letter, 2 is the whole signed amount, 3 is the sign, 4 is the
    /// digits and 5 is an optional unit. The whole string must match; for example, "d-7d" gives
    /// clamp d and -7 day.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^([yMwdhm])?(([-+])?(\d+)([yMdhms])?)?$")]
    private static partial System.Text.RegularExpressions.Regex RelativeGrammar();

    /// <summary>
    /// A signed amount plus the unit name that UnitToken produces.
    /// </summary>
    private readonly record struct RelSpan(int Value, string Unit);

    /// <summary>
    /// Parses a v0 Blazor relative expression (<c>{clampPrefix}?{value}{unitSuffix}?</c>) into a
    /// unit-preserving span; the sign carries through unchanged. The clamp prefix
    /// ("y"/"M"/"w"/"d"/"h"/"m") has no v1 equivalent and is returned as a flag, not silently dropped.
    /// </summary>
    private static (RelSpan Span, bool HadClamp) ParseRelative(string? rel)
    {
        // A blank side means now: zero seconds and no clamp.
        if (string.IsNullOrWhiteSpace(rel))
            return (new RelSpan(0, "second"), false);

        // Inner spaces are removed before matching, so "- 2 h" parses as "-2h".
        System.Text.RegularExpressions.Match m = RelativeGrammar().Match(rel.Trim().Replace(" ", ""));
        // Text that does not match becomes zero seconds with no clamp flag, so it causes no clamp
        // warning.
        if (!m.Success)
            return (new RelSpan(0, "second"), false);

        bool hadClamp = m.Groups[1].Value.Length > 0;
        // A clamp letter with no amount, such as "d", gives a zero span but still reports the
        // clamp.
        if (m.Groups[2].Value.Length == 0)
            return (new RelSpan(0, "second"), hadClamp);

        int sign = m.Groups[3].Value == "-" ? -1 : 1;
        int value = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
        // A missing suffix means seconds, so "-30" is -30 second.
        string unit = UnitToken(m.Groups[5].Value);

        return (new RelSpan(sign * value, unit), hadClamp);
    }

    /// <summary>
    /// Matching is case-sensitive: "M" is month and "m" is minute.
    /// </summary>
    private static string UnitToken(string blazorUnit) => blazorUnit switch
    {
        "y" => "year",
        "M" => "month",
        "d" => "day",
        "h" => "hour",
        "m" => "minute",
        "s" => "second",
        _ => "second",
    };

    private JsonObject ConvertRelativePeriod(string? relStart, string? relEnd, string trendId)
    {
        (RelSpan start, bool clampStart) = ParseRelative(relStart);
        (RelSpan end, bool clampEnd) = ParseRelative(relEnd);

        if (clampStart || clampEnd)
            _logger.LogWarning(
                "trends.config v0 to v1: visual '{Visual}' relative frame uses a calendar clamp anchor ('{Start}'/'{End}') which has no v1 equivalent; the clamp is dropped (window evaluated at migration).",
                trendId, relStart, relEnd);

        // The end side becomes the offset unchanged, sign included. For example, "-1d" gives an
        // offset of -1 day.
        JsonObject offset = SpanFromRel(end);

        bool endOnNow = end.Value == 0;
        bool sameUnit = string.Equals(start.Unit, end.Unit, StringComparison.Ordinal);

        JsonNode duration;
        // When the window ends at now, the duration is the size of the start. For example, "-2h"
        // to "" gives 2 hour with a 0 second offset.
        if (endOnNow && !clampStart && !clampEnd)
        {
            duration = new JsonObject { ["value"] = (long)Math.Abs(start.Value), ["unit"] = start.Unit };
        }
        else if (sameUnit && !clampStart && !clampEnd)
        {
            duration = new JsonObject { ["value"] = (long)Math.Abs(end.Value - start.Value), ["unit"] = start.Unit };
        }
        else
        {
            // Mixed units or any clamp are resolved against the current clock, so month and year
            // spans depend on when the migration runs. For example, "-90m" to "-1h" gives 30
            // minute.
            DateTime now = DateTime.UtcNow;
            DateTime w0 = ApplyRel(now, start);
            DateTime w1 = ApplyRel(now, end);
            double ms = Math.Max(0d, (w1 - w0).TotalMilliseconds);
            duration = MsToSpan(ms);

            _logger.LogWarning(
                "trends.config v0 to v1: visual '{Visual}' relative frame ('{Start}'..'{End}') mixes time units or ends off-now; its duration was approximated to a fixed span at migration time.",
                trendId, relStart, relEnd);
        }

        return new JsonObject
        {
            ["mode"]     = "relative",
            ["start"]    = null,
            ["duration"] = duration,
            ["offset"]   = offset,
        };
    }

    private static JsonObject SpanFromRel(RelSpan rel) =>
        new() { ["value"] = (long)rel.Value, ["unit"] = rel.Unit };

    /// <summary>
    /// Applies a relative span to a point in time. Year/month arithmetic clamps the day-of-month to
    /// the target month's length.
    /// </summary>
    private static DateTime ApplyRel(DateTime now, RelSpan rel) => rel.Unit switch
    {
        "year" => now.AddYears(rel.Value),
        "month" => now.AddMonths(rel.Value),
        "day" => now.AddDays(rel.Value),
        "hour" => now.AddHours(rel.Value),
        "minute" => now.AddMinutes(rel.Value),
        "second" => now.AddSeconds(rel.Value),
        _ => now,
    };

    /// <summary>
    /// Band ids are unique within one visual. Bands are ordered by DisplayOrder, with missing
    /// values last, and then renumbered from 1, so orders 5, 10 and missing become 1, 2 and 3.
    /// </summary>
    private JsonObject ConvertBands(
        JsonArray? blazorBands,
        Dictionary<int, string> frameIdMap,
        string trendId,
        IMigrationContext ctx,
        HashSet<string> schemaIdsRewritten)
    {
        JsonObject newBands = new();
        HashSet<string> assignedBandIds = new(StringComparer.Ordinal);

        if (blazorBands is null) return newBands;

        List<JsonObject> bands = blazorBands
            .Where(b => b is JsonObject)
            .Select(b => (JsonObject)b!)
            .OrderBy(b => Get(b, "DisplayOrder")?.GetValue<int>() ?? int.MaxValue)
            .ToList();

        int order = 1;

        foreach (JsonObject band in bands)
        {
            string bandId = NextUniqueBandId(assignedBandIds);

            newBands[bandId] = new JsonObject
            {
                ["name"]    = Get(band, "Title")?.DeepClone(),
                ["index"]   = order++,
                ["items"]   = ConvertBandItems(Get(band, "Items") as JsonArray, frameIdMap, trendId, ctx,
                    schemaIdsRewritten),
                ["display"] = ConvertBandDisplay(band, trendId),
            };

            // Collapsed is checked for presence only and never copied.
            if (Get(band, "Collapsed") is not null)
                _logger.LogWarning("trends.config v0 to v1: visual '{Visual}' band drops 'Collapsed' (ephemeral).", trendId);
        }

        return newBands;
    }

    private JsonObject ConvertBandDisplay(JsonObject band, string trendId)
    {
        JsonObject display = new();

        int? chartHeight = Get(band, "ChartHeigth")?.GetValue<int>();
        // The "ChartHeigth" value 300 is written as null, the same as a missing value. Any other
        // height is kept.
        display["chartHeight"] = chartHeight is null or 300 ? null : (JsonNode)chartHeight.Value;

        JsonArray? axes = Get(band, "ValueAxes") as JsonArray;
        // Only the first axis is read. If that entry is not an object, min and max become null and
        // zero defaults to true.
        JsonObject? axis = axes is { Count: > 0 } ? axes[0] as JsonObject : null;
        if (axes is { Count: > 1 })
            _logger.LogWarning("trends.config v0 to v1: visual '{Visual}' band has {Count} value axes; only the first is kept (extras dropped).", trendId, axes.Count);

        display["axis"] = new JsonObject
        {
            ["scale"]  = "auto",
            ["min"]    = Get(axis, "Minimum")?.DeepClone(),
            ["max"]    = Get(axis, "Maximum")?.DeepClone(),
            ["zero"]   = Get(axis, "PinToZero")?.GetValue<bool>() ?? true,
            ["grid"]   = true,
        };

        return display;
    }

    private JsonObject ConvertBandItems(
        JsonArray? blazorItems,
        Dictionary<int, string> frameIdMap,
        string trendId,
        IMigrationContext ctx,
        HashSet<string> schemaIdsRewritten)
    {
        // Item ids are unique within this band only, because each call starts a new set.
        JsonObject items = new();
        HashSet<string> assignedItemIds = new(StringComparer.Ordinal);

        if (blazorItems is null) return items;

        int idx = 1;

        foreach (JsonNode? itemNode in blazorItems)
        {
            if (itemNode is not JsonObject item) continue;

            string itemId = NextUniqueItemId(assignedItemIds);
            // The type is mapped once and drives both the "type" field and the display shape built
            // for the item.
            string type = MapItemType(Get(item, "Type"));

            items[itemId] = new JsonObject
            {
                ["reference"] = FoldItemReference(Get(item, "ItemReference"), ctx, schemaIdsRewritten),
                ["name"]      = Get(item, "Title")?.DeepClone(),
                ["uom"]       = Get(item, "UOM")?.DeepClone(),
                ["index"]     = idx++,
                ["enabled"]   = Get(item, "Visible")?.GetValue<bool>() ?? true,
                ["frameId"]   = ResolveFrameId(Get(item, "FrameId"), frameIdMap),
                ["type"]      = type,
                ["display"]   = BuildBandItemDisplay(item, type),
            };

            LogDroppedItemFields(item, trendId);
        }

        return items;
    }

    private void LogDroppedItemFields(JsonObject item, string trendId)
    {
        if (Get(item, "Format") is not null)
            _logger.LogWarning("trends.config v0 to v1: visual '{Visual}' item drops 'Format' (no v1 consumer).", trendId);

        if (Get(item, "ValueAxis") is not null)
            _logger.LogWarning("trends.config v0 to v1: visual '{Visual}' item drops per-item 'ValueAxis' (v1 uses a band-level axis).", trendId);
    }

    /// <summary>
    /// String-typed items fold to v1 "state", the closest equivalent for a discrete-value item.
    /// Numeric values map 0-3 to Line/Area/State/String; unknown or malformed values default to
    /// "line".
    /// </summary>
    private static string MapItemType(JsonNode? typeNode)
    {
        // A missing Type gives "line". Names are compared case-sensitively, so a string "area"
        // also falls through to "line".
        if (typeNode is null) return "line";

        string raw = typeNode.GetValueKind() switch
        {
            JsonValueKind.String => typeNode.GetValue<string>(),
            JsonValueKind.Number => typeNode.GetValue<int>() switch { 0 => "Line", 1 => "Area", 2 => "State", 3 => "String", _ => "Line" },
            _ => "Line",
        };

        // Numbers pass through the name table first. For example, 1 gives "Area" and then "area",
        // and 3 gives "String" and then "state".
        return raw switch { "Area" => "area", "State" or "String" => "state", _ => "line" };
    }

    private static JsonNode? ResolveFrameId(JsonNode? frameIdNode, Dictionary<int, string> frameIdMap)
    {
        // A numeric FrameId is looked up in the key map built by ConvertFrames.
        if (frameIdNode is not null && frameIdNode.GetValueKind() == JsonValueKind.Number
            && frameIdMap.TryGetValue(frameIdNode.GetValue<int>(), out string? newFrameId))
        {
            return newFrameId;
        }

        // An unknown, missing or non-numeric FrameId attaches the item to the first frame id the
        // map enumerates. The value is null only when no frame had an integer key.
        return frameIdMap.Count > 0 ? frameIdMap.Values.First() : null;
    }

    private static JsonObject BuildBandItemDisplay(JsonObject item, string type)
    {
        // State items carry only their states. Color, thickness and opacity are not copied for
        // them.
        if (type == "state")
        {
            JsonObject states = new();

            // StringStates are merged after States, so an entry under the same key replaces the
            // one from States.
            CarryStates(Get(item, "States") as JsonObject, states);
            CarryStates(Get(item, "StringStates") as JsonObject, states);

            return new JsonObject { ["states"] = states };
        }

        JsonObject display = new();

        string? color = Get(item, "Color")?.GetValue<string>();
        if (!string.IsNullOrEmpty(color)) display["color"] = color;

        int? thickness = Get(item, "Thickness")?.GetValue<int>();
        // A thickness of 2 is left out, the same as a missing value.
        if (thickness is not null and not 2) display["thickness"] = thickness.Value;

        double? opacity = Get(item, "Opacity")?.GetValue<double>();
        // An opacity of 1 is left out; any other value is written.
        if (opacity.HasValue && Math.Abs(opacity.Value - 1d) > double.Epsilon) display["opacity"] = opacity.Value;

        return display;
    }

    private static void CarryStates(JsonObject? blazorStates, JsonObject into)
    {
        if (blazorStates is null) return;

        foreach (KeyValuePair<string, JsonNode?> kv in blazorStates)
        {
            if (kv.Value is not JsonObject state) continue;

            JsonObject outState = new();
            string? label = Get(state, "StateTitle")?.GetValue<string>();
            if (label is not null) outState["label"] = label;

            string? stateColor = Get(state, "StateColor")?.GetValue<string>();
            if (stateColor is not null) outState["color"] = stateColor;

            // Each state keeps its original key. Only the label and color are kept, and each only
            // when present.
            into[kv.Key] = outState;
        }
    }

    /// <summary>
    /// All context bands are flattened into one items object, with two items at most in total. idx
    /// is both the item's 1-based index and the cap counter.
    /// </summary>
    private JsonObject ConvertContext(
        JsonArray? contextBands,
        string trendId,
        IMigrationContext ctx,
        HashSet<string> schemaIdsRewritten)
    {
        JsonObject items = new();
        HashSet<string> assignedItemIds = new(StringComparer.Ordinal);
        int idx = 1;

        const int contextCap = 2;

        if (contextBands is not null)
        {
            foreach (JsonNode? bandNode in contextBands)
            {
                if (bandNode is not JsonObject band) continue;

                if (Get(band, "FrameIds") is not null)
                    _logger.LogWarning("trends.config v0 to v1: visual '{Visual}' context band drops 'FrameIds'.", trendId);

                if (Get(band, "Items") is not JsonArray blazorItems) continue;

                foreach (JsonNode? itemNode in blazorItems)
                {
                    if (itemNode is not JsonObject item) continue;

                    // break leaves only the current band's loop. Each later band that has an
                    // object item hits this check again and logs the warning once more.
                    if (idx > contextCap)
                    {
                        _logger.LogWarning("trends.config v0 to v1: visual '{Visual}' has more than {Cap} context items; dropping extras.", trendId, contextCap);
                        break;
                    }

                    // Context item ids have their own set, separate from the band item sets.
                    string itemId = NextUniqueItemId(assignedItemIds);

                    JsonObject display = new();
                    string? itemColor = Get(item, "Color")?.GetValue<string>();
                    if (!string.IsNullOrEmpty(itemColor)) display["color"] = itemColor;

                    int? itemThickness = Get(item, "Thickness")?.GetValue<int>();
                    if (itemThickness is not null and not 2) display["thickness"] = itemThickness.Value;

                    // Opacity is logged and dropped here, whereas band items keep it.
                    if (Get(item, "Opacity") is not null)
                        _logger.LogWarning("trends.config v0 to v1: visual '{Visual}' context item drops 'Opacity'.", trendId);

                    items[itemId] = new JsonObject
                    {
                        ["reference"] = FoldItemReference(Get(item, "ItemReference"), ctx, schemaIdsRewritten),
                        ["name"]      = Get(item, "Title")?.DeepClone(),
                        ["uom"]       = Get(item, "UOM")?.DeepClone(),
                        ["index"]     = idx++,
                        ["enabled"]   = Get(item, "Visible")?.GetValue<bool>() ?? true,
                        ["display"]   = display,
                    };
                }
            }
        }

        // v0 has no window concept on the context strip, so the context period is a placeholder:
        // the relative 1-hour-ending-now period ConvertPeriod also uses as its fallback.
        return new JsonObject
        {
            ["period"] = new JsonObject
            {
                ["mode"]     = "relative",
                ["start"]    = null,
                ["duration"] = new JsonObject { ["value"] = 1, ["unit"] = "hour" },
                ["offset"]   = new JsonObject { ["value"] = 0, ["unit"] = "second" },
            },
            ["items"] = items,
        };
    }

    /// <summary>
    /// Clones the v0 ItemReference node and resolves any friendly source id it carries.
    /// </summary>
    private static JsonNode? FoldItemReference(JsonNode? refNode, IMigrationContext ctx, HashSet<string> schemaIdsRewritten)
    {
        // A reference that is not an object becomes null.
        if (refNode is not JsonObject obj) return null;

        // The reference is cloned so the rewrite never alters the input document.
        JsonObject clone = (JsonObject)obj.DeepClone();

        RewriteReferences(clone, ctx, schemaIdsRewritten);

        return clone;
    }

    /// <summary>
    /// Walks the clone depth-first. When an object matches as a reference, its children are not
    /// visited.
    /// </summary>
    private static void RewriteReferences(JsonNode? node, IMigrationContext ctx, HashSet<string> schemaIdsRewritten)
    {
        switch (node)
        {
            case null:
                return;

            case JsonObject obj when TryReadFriendlySourceId(obj, out string sourceId):
            {
                string? newId = ctx.ResolveId(sourceId);
                // When the context has no mapping for the id, the object is left unfolded and no
                // schema id is recorded.
                if (newId is not null)
                {
                    FoldReference(obj, newId);

                    string? schemaId = ctx.ResolveType(newId);
                    if (schemaId is not null) schemaIdsRewritten.Add(schemaId);
                }

                return;
            }

            case JsonObject obj:
            {
                // Iterates a snapshot of the properties, so the walk does not enumerate the live
                // collection while descendants are rewritten.
                foreach (KeyValuePair<string, JsonNode?> kv in obj.ToList())
                    RewriteReferences(kv.Value, ctx, schemaIdsRewritten);

                return;
            }

            case JsonArray arr:
            {
                foreach (JsonNode? child in arr)
                    RewriteReferences(child, ctx, schemaIdsRewritten);

                return;
            }
        }
    }

    private static bool TryReadFriendlySourceId(JsonObject obj, out string sourceId)
    {
        sourceId = string.Empty;

        // An object counts as a reference only if it has an "s", "d" or "i" key and a string "id".
        // A non-string id sends it to the generic object case, which walks its children.
        bool isItemReference = obj["s"] is not null || obj["d"] is not null || obj["i"] is not null;
        if (!isItemReference) return false;

        if (obj["id"] is JsonValue value && value.TryGetValue<string>(out string? text))
        {
            sourceId = text;
            return true;
        }

        return false;
    }

    /// <summary>
    /// For example, {"id":"x","s":1,"d":"D","i":"I","k":2} becomes
    /// {"id":newId,"type":"static","binding":{"dataset":"D","item":"I","k":2}}.
    /// </summary>
    private static void FoldReference(JsonObject obj, string id)
    {
        // Values are collected before the object is cleared, because they are re-parented under
        // "binding".
        List<(string Key, JsonNode? Value)> innerFields = new();
        foreach (string key in obj.Select(kv => kv.Key).Where(k => !string.Equals(k, "id", StringComparison.Ordinal)).ToList())
        {
            JsonNode? value = obj[key];
            switch (key)
            {
                case "d": innerFields.Add(("dataset", value)); break;
                case "i": innerFields.Add(("item", value)); break;
                case "s": break; // Source slot dropped
                default:  innerFields.Add((key, value)); break;
            }
        }

        // Removing every key detaches those nodes from obj. They must be detached before they can
        // be added to the new binding object.
        foreach (string key in obj.Select(kv => kv.Key).ToList())
            obj.Remove(key);

        obj["id"] = id;
        obj["type"] = "static";

        JsonObject binding = new();
        foreach ((string k, JsonNode? x) in innerFields)
            binding[k] = x;

        obj["binding"] = binding;
    }

    private static DateTime? ReadDateTime(JsonNode? node)
    {
        if (node is null) return null;
        if (node.GetValueKind() != JsonValueKind.String) return null;

        string s = node.GetValue<string>();
        // RoundtripKind keeps a trailing Z as UTC and an offset as local time. Unparsable text
        // gives null, which sends ConvertPeriod to its relative or default branch.
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dt)) return null;

        return dt;
    }

    /// <summary>
    /// Converts a duration in milliseconds into the cleanest integer unit that divides evenly
    /// (day, then hour, then minute, then second), falling back to second only when the duration is
    /// not a whole multiple of 60s. Clamps a zero/negative duration to {value:0, unit:"second"}.
    /// </summary>
    private static JsonObject MsToSpan(double ms)
    {
        // For example, 7,200,000 ms is a whole number of hours, so it gives 2 hour; 90,400 ms is
        // not a whole minute, so it rounds to 90 second.
        TimeSpan ts = TimeSpan.FromMilliseconds(ms);

        if (ms <= 0) return new() { ["value"] = 0, ["unit"] = "second" };

        // These constants are the milliseconds in a day, an hour and a minute. The larger unit is
        // tried first, so 86,400,000 ms gives 1 day and not 24 hour.
        if (ts.TotalMilliseconds % 86_400_000.0 == 0) return new() { ["value"] = (long)ts.TotalDays, ["unit"] = "day" };
        if (ts.TotalMilliseconds % 3_600_000.0 == 0) return new() { ["value"] = (long)ts.TotalHours, ["unit"] = "hour" };
        if (ts.TotalMilliseconds % 60_000.0 == 0) return new() { ["value"] = (long)ts.TotalMinutes, ["unit"] = "minute" };

        return new() { ["value"] = (long)Math.Round(ts.TotalSeconds), ["unit"] = "second" };
    }

    private string NextUniqueId(HashSet<string> assigned) => MintWithRetry(_visualIdFactory, assigned);

    private static string NextUniqueFrameId(HashSet<string> assigned) =>
        MintWithRetry(FrameId.New, assigned);

    private static string NextUniqueBandId(HashSet<string> assigned) =>
        MintWithRetry(BandId.New, assigned);

    private static string NextUniqueItemId(HashSet<string> assigned) =>
        MintWithRetry(BandItemId.New, assigned);

    /// <summary>
    /// Adding to the set is the side effect that reserves the id. After 100 duplicates in a row it
    /// throws, so a factory that returns a constant fails on its second use against the same set.
    /// </summary>
    private static string MintWithRetry(Func<string> factory, HashSet<string> assigned)
    {
        for (int attempt = 0; attempt < 100; attempt++)
        {
            string id = factory();
            if (assigned.Add(id)) return id;
        }

        throw new InvalidOperationException("Could not generate a unique id after 100 attempts.");
    }
}
