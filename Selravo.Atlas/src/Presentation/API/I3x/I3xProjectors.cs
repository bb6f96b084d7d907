using System.Text.Json.Nodes;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Application.V2.Domains.Query;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Atlas.Shared.Model;
using Selravo.Core.API.I3x;
using Selravo.Core.Configuration.Migration;
using NodeDefinition = Selravo.Atlas.Infrastructure.Persistence.Models.NodeDefinition;

namespace Selravo.Atlas.Presentation.API.I3x;

/// <summary>
/// Pure projections from Atlas models onto I3x resources (no I/O). Deployment-specific
/// values (such as the server name) are passed in by the caller, keeping these
/// testable in isolation.
/// </summary>
public static class I3xProjectors
{
    internal const string SpecVersion = "1.0";
    /// <summary>
    /// The Atlas server build version reported by /info, taken from <see cref="ReleaseVersion"/>.
    /// </summary>
    private static readonly string ServerVersion = ReleaseVersion.Current.ToString();

    // ---- /info, /namespaces ----

    public static I3xServerInfo GetServerInfo(string serverName) => new(
        SpecVersion: SpecVersion,
        ServerVersion: ServerVersion,
        ServerName: serverName,
        Capabilities: new I3xCapabilities(
            new I3xQueryCapabilities(History: true),
            new I3xUpdateCapabilities(Current: false, History: false),
            new I3xSubscribeCapabilities(Stream: false)));

    /// <summary>Synthetic telemetry namespace URI used when emitting I3x data.</summary>
    public const string SyntheticNamespace = "https://vendor.example/atlas";

    /// <summary>
    /// Structural type id for domain root nodes. Not a user ontology type.
    /// </summary>
    public const string DomainTypeId = "Domain";

    public const string HasChildrenRelationship = "HasChildren";
    public const string HasParentRelationship = "HasParent";
    public const string HasComponentRelationship = "HasComponent";
    public const string ComponentOfRelationship = "ComponentOf";

    /// <summary>
    /// The Atlas telemetry namespace definition, so the synthetic namespace URI
    /// resolves to readable text on the I3x side.
    /// </summary>
    public static I3xNamespace SyntheticNamespaceDefinition() =>
        new(Uri: SyntheticNamespace, DisplayName: "Selravo Atlas");

    /// <summary>I3x object type projection of the structural Domain root.</summary>
    public static I3xObjectType DomainObjectType() => new(
        ElementId: DomainTypeId,
        DisplayName: DomainTypeId,
        NamespaceUri: SyntheticNamespace,
        SourceTypeId: DomainTypeId,
        Version: "1.0.0",
        Schema: new JsonObject { ["type"] = "object" });

    /// <summary>
    /// Each built-in hierarchy type names its partner as its reverse, so the pairs resolve in both
    /// directions.
    /// </summary>
    public static IReadOnlyList<I3xRelationshipType> SyntheticRelationshipTypes() => new[]
    {
        new I3xRelationshipType(HasChildrenRelationship, "Has Children", SyntheticNamespace, HasChildrenRelationship, HasParentRelationship),
        new I3xRelationshipType(HasParentRelationship, "Has Parent", SyntheticNamespace, HasParentRelationship, HasChildrenRelationship),
        new I3xRelationshipType(HasComponentRelationship, "Has Component", SyntheticNamespace, HasComponentRelationship, ComponentOfRelationship),
        new I3xRelationshipType(ComponentOfRelationship, "Component Of", SyntheticNamespace, ComponentOfRelationship, HasComponentRelationship),
    };

    /// <summary>
    /// Hierarchy relationship map shared by object metadata and
    /// object values. Null when there is nothing to report.
    /// </summary>
    public static Dictionary<string, object>? HierarchyRelationships(
        string? parentId,
        IReadOnlyCollection<string>? childIds)
    {
        var relationships = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(parentId))
        {
            relationships[HasParentRelationship] = parentId;
        }

        if (childIds is { Count: > 0 })
        {
            // The children are copied to a list so the result does not keep a reference to the
            // caller's collection.
            relationships[HasChildrenRelationship] = childIds.ToList();
        }

        // Null instead of an empty map lets callers leave relationships out entirely.
        return relationships.Count > 0 ? relationships : null;
    }

    /// <summary>Synthetic structural root for an Atlas domain (not a stored instance).</summary>
    public static I3xObjectInstance ProjectDomainRoot(
        string domain,
        bool includeMetadata = false,
        IReadOnlyCollection<string>? childIds = null) => new(
        ElementId: I3xElementId.ForDomain(domain),
        DisplayName: domain,
        TypeElementId: DomainTypeId,
        ParentId: null,
        IsExtended: false,
        IsComposition: false,
        Metadata: includeMetadata
            ? new I3xObjectMetadata(
                SyntheticNamespace,
                DomainTypeId,
                $"Atlas domain '{domain}'.",
                HierarchyRelationships(parentId: null, childIds))
            : null);

    public static IReadOnlyList<I3xNamespace> ProjectNamespaces(IEnumerable<NodeDefinition> nodes) =>
        ProjectNamespaces(nodes.Select(n => n.Uri));

    /// <summary>
    /// Project ontology-type URIs into distinct namespaces, each named by the last
    /// segment of its namespace URI.
    /// </summary>
    public static IReadOnlyList<I3xNamespace> ProjectNamespaces(IEnumerable<string> typeUris)
    {
        var seen = new Dictionary<string, I3xNamespace>(StringComparer.Ordinal);

        foreach (var uri in typeUris)
        {
            var (ns, segment) = ExtractNamespace(uri);
            // The first URI seen for a namespace sets its display name; URIs with no namespace are
            // skipped.
            if (ns == null || seen.ContainsKey(ns)) continue;
            seen[ns] = new I3xNamespace(Uri: ns, DisplayName: segment ?? ns);
        }

        return seen.Values.ToArray();
    }

    public static I3xNamespace ProjectLibraryToNamespace(LibrarySummary library)
    {
        var uri = $"urn:atlas:ontology:{library.Name}";
        return new I3xNamespace(Uri: uri, DisplayName: library.Name);
    }

    public static I3xObjectType ProjectNodeToObjectType(
        NodeDefinition node,
        IReadOnlyDictionary<string, NodeDefinition>? nodesByUri = null)
    {
        var (ns, _) = ExtractNamespace(node.Uri);
        var schema = BuildJsonSchema(node, nodesByUri);

        // Related objects captures the type hierarchy: this type inherits from its parent.
        I3xObjectTypeRelated? related = null;
        // Only a single parent type is reported as InheritsFrom; its ancestors are not listed.
        if (!string.IsNullOrEmpty(node.ParentType))
        {
            related = new I3xObjectTypeRelated(
                "InheritsFrom",
                new[] { node.ParentType });
        }

        return new I3xObjectType(
            ElementId: node.Uri,
            DisplayName: node.Label ?? ExtractLocalName(node.Uri) ?? node.Uri,
            NamespaceUri: ns ?? "urn:atlas:ontology:",
            SourceTypeId: node.Uri,
            Version: "1.0.0",
            Schema: schema,
            Related: related);
    }

    /// <summary>
    /// Resolve an entry by elementId — case-exact first, then
    /// case-insensitive. Ambiguous case-insensitive matches take the
    /// ordinal-smallest key for a stable answer.
    /// </summary>
    private static bool TryFindIgnoringCase<T>(
        IReadOnlyDictionary<string, T> byId, string id, out T value)
    {
        // An exact ordinal hit wins outright, so the case-insensitive scan and its ordering only
        // run on a miss.
        if (byId.TryGetValue(id, out value!)) return true;
        // The scan walks every key, so a miss costs a pass over the whole dictionary. Ordering by
        // ordinal key gives a stable pick, for example "Pump" before "pump".
        var match = byId.Keys
            .Where(key => string.Equals(key, id, StringComparison.OrdinalIgnoreCase))
            .OrderBy(key => key, StringComparer.Ordinal)
            .FirstOrDefault();
        if (match != null)
        {
            value = byId[match];
            return true;
        }

        value = default!;
        return false;
    }

    public static I3xRelationshipType ProjectRelationshipToType(RelationshipDefinition rel)
    {
        var (ns, _) = ExtractNamespace(rel.Uri);
        // Without a named inverse the reverse id is "<uri>:reverse".
        var reverseOf = string.IsNullOrEmpty(rel.InverseName)
            ? SynthesizeReverseOf(rel.Uri)
            : AtlasVocabulary.InversePropertyUri(rel.Uri, rel.InverseName);

        return new I3xRelationshipType(
            ElementId: rel.Uri,
            DisplayName: rel.Label ?? ExtractLocalName(rel.Uri) ?? rel.Uri,
            NamespaceUri: ns ?? "urn:atlas:ontology:",
            RelationshipId: rel.Uri,
            ReverseOf: reverseOf);
    }

    /// <summary>
    /// Forward relationship types plus their inverses, so both forward property URIs
    /// and reverse identifiers are resolvable. Inverses not already present in the
    /// forward list are added; synthetic "&lt;uri&gt;:reverse" forms get a
    /// "(reverse)" display name.
    /// </summary>
    public static IReadOnlyList<I3xRelationshipType> ProjectRelationshipTypesWithInverses(
        IEnumerable<RelationshipDefinition> relationships)
    {
        var projected = relationships.Select(ProjectRelationshipToType).ToList();
        var all = new Dictionary<string, I3xRelationshipType>(StringComparer.Ordinal);
        foreach (var rel in projected)
        {
            // A duplicate forward URI keeps the later definition.
            all[rel.ElementId] = rel;
        }

        foreach (var rel in projected)
        {
            var reverseOf = rel.ReverseOf;
            // An inverse already present, whether as a forward type or added earlier in this loop,
            // is kept; the first projection claiming an identifier wins.
            if (all.ContainsKey(reverseOf)) continue;

            // Only the exact "<uri>:reverse" form gets the "(reverse)" label; named inverses use
            // their local name instead.
            var synthetic = reverseOf == SynthesizeReverseOf(rel.ElementId);
            all[reverseOf] = new I3xRelationshipType(
                ElementId: reverseOf,
                DisplayName: synthetic ? $"{rel.DisplayName} (reverse)" : (ExtractLocalName(reverseOf) ?? reverseOf),
                NamespaceUri: rel.NamespaceUri,
                RelationshipId: reverseOf,
                ReverseOf: rel.ElementId);
        }

        return all.Values.ToArray();
    }

    /// <summary>Synthetic inverse identifier for a declaration with no named inverse.</summary>
    public static string SynthesizeReverseOf(string relationshipUri) =>
        string.IsNullOrEmpty(relationshipUri) ? "reverse" : $"{relationshipUri}:reverse";

    public static I3xObjectInstance ProjectInstance(
        InstanceRecord instance,
        bool includeMetadata = false,
        string? parentId = null,
        IReadOnlyCollection<string>? childIds = null)
    {
        var (typeNs, _) = ExtractNamespace(instance.TypeUri);
        I3xObjectMetadata? metadata = null;
        if (includeMetadata)
        {
            metadata = new I3xObjectMetadata(typeNs, instance.TypeUri, null, HierarchyRelationships(parentId, childIds));
        }

        return new I3xObjectInstance(
            ElementId: instance.ElementId,
            DisplayName: instance.Label ?? ExtractLocalName(instance.ElementId) ?? instance.ElementId,
            TypeElementId: instance.TypeUri,
            ParentId: parentId,
            IsExtended: false,
            IsComposition: false,
            Metadata: metadata);
    }

    public static IReadOnlyList<I3xRelatedObjectResult> ProjectRelatedObjects(
        IReadOnlyList<RelationshipRecord> relationships,
        Func<string, InstanceRecord?> resolveInstance,
        Func<string, string>? reverseOfResolver = null,
        bool includeMetadata = false)
    {
        var resolve = reverseOfResolver ?? SynthesizeReverseOf;
        var results = new List<I3xRelatedObjectResult>();

        foreach (var rel in relationships)
        {
            // Any direction value other than "outgoing" is treated as incoming.
            var isForward = rel.Direction == "outgoing";
            var relatedElementId = isForward ? rel.TargetElementId : rel.SourceElementId;
            var related = resolveInstance(relatedElementId);
            // Edges whose other end does not resolve to an instance are omitted silently.
            if (related == null) continue;

            // Incoming edges are reported under the inverse identifier, so the relationship id
            // reads from the queried object's side.
            var relId = isForward
                ? rel.RelationshipTypeUri
                : resolve(rel.RelationshipTypeUri);

            results.Add(new I3xRelatedObjectResult(
                SourceRelationship: relId,
                Object: ProjectInstance(related, includeMetadata, null, null)));
        }

        return results;
    }

    public static I3xCurrentValueResult ProjectValues(InstanceValuesResponse values)
    {
        var valueDict = new Dictionary<string, object?>(StringComparer.Ordinal);
        var hasAnyValue = false;
        var hasAnyQuality = false;
        var isAllGood = true;
        var isAllBad = true;
        DateTimeOffset? max = null;

        foreach (var v in values.Items)
        {
            var localName = ExtractLocalName(v.PropertyUri) ?? v.PropertyUri;
            object? value = v.Value;

            if (v.Timestamp is { } ts && (max is null || ts > max))
            {
                max = ts;
            }

            // Quality is applied only when the sample also carries a timestamp; a quality with no
            // timestamp leaves the value as is and does not affect the overall quality.
            if (v.QualityOpc is { } quality && v.Timestamp is not null)
            {
                (value, var qName) = I3xQuality.Pair(value, I3xQuality.FromOpc(quality));
                hasAnyQuality = true;
                if (qName != I3xQuality.Good) isAllGood = false;
                if (qName != I3xQuality.Bad) isAllBad = false;
            }

            // Items whose property URIs share a local name overwrite each other; the last one
            // wins.
            valueDict[localName] = value;
            if (value != null) hasAnyValue = true;
        }

        // The reported timestamp is the newest sample timestamp, or the current time when no item
        // has one.
        var ts0 = max is { } latest ? I3xTimestamp.Format(latest) : UtcNow();

        // Once any item carries quality, the result is Bad only when every quality is Bad and no
        // value survives; otherwise Good only when all are Good, else Uncertain.
        if (hasAnyQuality)
        {
            if (isAllBad && !hasAnyValue)
                return new I3xCurrentValueResult(false, null, I3xQuality.Bad, ts0);
            return new I3xCurrentValueResult(false, valueDict, isAllGood ? I3xQuality.Good : I3xQuality.Uncertain, ts0);
        }

        // No quality information and no non-null value is reported as GoodNoData rather than Good.
        if (!hasAnyValue)
            return new I3xCurrentValueResult(false, null, I3xQuality.GoodNoData, ts0);

        return new I3xCurrentValueResult(false, valueDict, I3xQuality.Good, ts0);
    }

    /// <summary>
    /// A single GoodNoData sample with no value at the given timestamp, used when a
    /// history window holds no samples at all.
    /// </summary>
    public static I3xVqt GoodNoDataVqt(DateTime timestampUtc) =>
        new(null, I3xQuality.GoodNoData, FormatHistoryTimestamp(timestampUtc));

    public static I3xHistoricalValueResult ProjectHistory(
        InstanceHistoryResponse response,
        DateTime startUtc,
        DateTime endUtc)
    {
        // MaxValue = unrestricted; callers enforcing a window budget use ProjectHistoryBounded.
        return ProjectHistoryBounded(response, startUtc, endUtc, int.MaxValue).Result;
    }

    /// <summary>
    /// Align a bounded time-history response: one row at the start bound plus one per
    /// distinct later timestamp across all series, each series held from its most recent
    /// sample at or before that timestamp. A series' latest sample before the start bound
    /// is carried in as a hold at the start bound. A row is Good only when every series
    /// holds a Good sample, otherwise Uncertain. Constants are included on every row.
    /// </summary>
    /// <remarks>
    /// Distinct timestamps are pulled in ascending tick order from a priority queue of
    /// per-series cursors, so the walk stops as soon as <paramref name="maxValues"/> rows
    /// are reached. The returned boolean is true when rows were withheld.
    /// <param name="maxValues">
    /// Row cap for the bounded response. Values below 1 are clamped to 1.
    /// </param>
    /// </remarks>
    public static (I3xHistoricalValueResult Result, bool Truncated) ProjectHistoryBounded(
        InstanceHistoryResponse response,
        DateTime startUtc,
        DateTime endUtc,
        int maxValues)
    {
        // A cap below 1 would leave no room even for the start-bound row.
        if (maxValues < 1)
        {
            maxValues = 1;
        }

        var series = new Dictionary<string, List<(DateTime Ts, object? Value, string Quality)>>(StringComparer.Ordinal);
        var anyRows = false;

        foreach (var s in response.Series)
        {
            var localName = ExtractLocalName(s.PropertyUri) ?? s.PropertyUri;
            (DateTime Ts, object? Value, string Quality)? boundary = null;
            var samples = new List<(DateTime Ts, object? Value, string Quality)>();
            foreach (var sample in s.Samples.OrderBy(x => x.TimestampUtc))
            {
                (var val, var qName) = I3xQuality.Pair(sample.Value, I3xQuality.FromOpc(sample.QualityOpc));
                // Samples are visited in ascending time, so the last assignment here is the latest
                // sample before the window; earlier ones are dropped.
                if (sample.TimestampUtc < startUtc)
                {
                    // Keep the latest value before the window bound as a boundary hold.
                    boundary = (sample.TimestampUtc, val, qName);
                    continue;
                }

                if (sample.TimestampUtc > endUtc)
                {
                    continue;
                }

                samples.Add((sample.TimestampUtc, val, qName));
            }

            var trimmed = new List<(DateTime Ts, object? Value, string Quality)>(samples.Count + 1);
            if (boundary is { } hold)
            {
                // Boundary hold at window start: only when a real sample exists before startUtc.
                trimmed.Add((startUtc, hold.Value, hold.Quality));
            }

            trimmed.AddRange(samples);

            if (trimmed.Count > 0)
            {
                anyRows = true;
            }

            series[localName] = trimmed;
        }

        if (!anyRows)
        {
            // With no series samples in or before the window, one GoodNoData row is returned at
            // the end bound and the result is never marked truncated, even though constants are
            // not emitted.
            return (new I3xHistoricalValueResult(false, new[] { GoodNoDataVqt(endUtc) }), false);
        }

        // Integer indices keep the per-instant merge an O(1) array read.
        var seriesLists = series.Values.ToList();
        var seriesNames = series.Keys.ToList();

        // Distinct step timestamps come out of a frontier of per-series cursors
        // (a k-way merge over the sorted series), ordered by exact ticks.
        var cursor = new int[seriesLists.Count];
        var frontier = new PriorityQueue<int, long>();
        for (var s = 0; s < seriesLists.Count; s++)
        {
            // Samples at or before the start bound, including the boundary hold placed exactly at
            // startUtc, are already covered by the fixed start row, so cursors skip past them
            // before seeding the queue.
            while (cursor[s] < seriesLists[s].Count && seriesLists[s][cursor[s]].Ts.Ticks <= startUtc.Ticks)
            {
                cursor[s]++;
            }

            if (cursor[s] < seriesLists[s].Count)
            {
                frontier.Enqueue(s, seriesLists[s][cursor[s]].Ts.Ticks);
            }
        }

        // The start bound always forms the first row, whether or not any series has a sample
        // there.
        var instantTicks = new List<long> { startUtc.Ticks };
        var truncated = false;
        while (frontier.TryDequeue(out var s, out var ticks))
        {
            // Several series can share a timestamp, so only a tick that differs from the last
            // recorded instant starts a new row; equal ticks just advance their cursor. Example:
            // series A at 10 and 20, series B at 20 gives instants start, 10, 20.
            if (ticks != instantTicks[^1])
            {
                // The start-bound row counts toward the cap, so maxValues of 1 yields only the
                // start row and sets truncated as soon as any later timestamp exists.
                if (instantTicks.Count >= maxValues)
                {
                    truncated = true;
                    break;
                }

                instantTicks.Add(ticks);
            }

            // Each series has at most one entry in the queue at a time; the next sample is
            // enqueued only after the current one is taken, which keeps the walk in ascending tick
            // order across all series.
            if (++cursor[s] < seriesLists[s].Count)
            {
                frontier.Enqueue(s, seriesLists[s][cursor[s]].Ts.Ticks);
            }
        }

        var constEntries = response.ConstantsOrEmpty
            .Select(c => (Name: ExtractLocalName(c.PropertyUri) ?? c.PropertyUri,
                          Pair: I3xQuality.Pair(c.Value, c.Quality)))
            .ToList();
        var cursors = new int[seriesLists.Count];
        var rows = new List<I3xVqt>(instantTicks.Count);

        foreach (var ticks in instantTicks)
        {
            var at = new DateTime(ticks, DateTimeKind.Utc);
            var valueDict = new Dictionary<string, object?>(StringComparer.Ordinal);
            var allGoodTs = true;

            for (var i = 0; i < seriesLists.Count; i++)
            {
                var list = seriesLists[i];
                // Instants ascend, so each per-series cursor only moves forward; after the loop it
                // points one past the latest sample at or before this instant, giving the held
                // value.
                while (cursors[i] < list.Count && list[cursors[i]].Ts <= at)
                {
                    cursors[i]++;
                }

                (DateTime Ts, object? Value, string Quality)? cur = cursors[i] > 0 ? list[cursors[i] - 1] : null;
                valueDict[seriesNames[i]] = cur?.Value;
                // A series with no sample yet at this instant holds null and counts as not Good,
                // so the row turns Uncertain.
                if (cur is not { Quality: I3xQuality.Good })
                {
                    allGoodTs = false;
                }
            }

            // Constants are written after the series values, so a constant whose local name
            // matches a series name replaces that series value on every row.
            foreach (var (name, pair) in constEntries)
            {
                valueDict[name] = pair.Value;
            }

            rows.Add(new I3xVqt(valueDict, allGoodTs ? I3xQuality.Good : I3xQuality.Uncertain, FormatHistoryTimestamp(at)));
        }

        return (new I3xHistoricalValueResult(false, rows), truncated);
    }

    private static string FormatHistoryTimestamp(DateTime utc) =>
        I3xTimestamp.Format(DateTime.SpecifyKind(utc, DateTimeKind.Utc));

    public static (IReadOnlyList<I3xBulkItem<I3xObjectType>> Items, bool AnyFailed) ResolveBulkObjectTypes(
        IReadOnlyDictionary<string, NodeDefinition> byId,
        IReadOnlyList<string> elementIds,
        IReadOnlyDictionary<string, NodeDefinition>? nodesByUri = null)
    {
        // Without a separate map, parent types are looked up in the same dictionary used for the
        // ids.
        nodesByUri ??= byId;
        var items = new List<I3xBulkItem<I3xObjectType>>(elementIds.Count);
        var anyFailed = false;
        foreach (var id in elementIds)
        {
            if (TryFindIgnoringCase(byId, id, out var node))
            {
                items.Add(new I3xBulkItem<I3xObjectType>(true, id, ProjectNodeToObjectType(node, nodesByUri), null));
            }
            else
            {
                anyFailed = true;
                items.Add(new I3xBulkItem<I3xObjectType>(false, id, null,
                    new I3xErrorDetail("Not Found", 404, $"Object type '{id}' was not found.")));
            }
        }

        return (items, anyFailed);
    }

    public static (IReadOnlyList<I3xBulkItem<I3xRelationshipType>> Items, bool AnyFailed) ResolveBulkRelationshipTypes(
        IReadOnlyDictionary<string, RelationshipDefinition> byId,
        IReadOnlyList<string> elementIds)
    {
        var items = new List<I3xBulkItem<I3xRelationshipType>>(elementIds.Count);
        var anyFailed = false;

        // Build a complete identifier map including synthesized reverse types
        var allRelTypes = ProjectRelationshipTypesWithInverses(byId.Values)
            .ToDictionary(t => t.ElementId, StringComparer.Ordinal);

        foreach (var id in elementIds)
        {
            if (TryFindIgnoringCase(allRelTypes, id, out var rel))
            {
                items.Add(new I3xBulkItem<I3xRelationshipType>(true, id, rel, null));
            }
            else
            {
                anyFailed = true;
                items.Add(new I3xBulkItem<I3xRelationshipType>(false, id, null,
                    new I3xErrorDetail("Not Found", 404, $"Relationship type '{id}' was not found.")));
            }
        }

        return (items, anyFailed);
    }

    // ---- JSON Schema construction ----

    public static JsonObject BuildJsonSchema(
        NodeDefinition node,
        IReadOnlyDictionary<string, NodeDefinition>? nodesByUri = null)
    {
        var schema = new JsonObject { ["type"] = "object" };
        var props = new JsonObject();

        foreach (var prop in InheritedProperties(node, nodesByUri))
        {
            var localName = ExtractLocalName(prop.Uri) ?? prop.Uri;
            props[localName] = BuildPropertySchema(prop, nodesByUri);
        }

        if (props.Count > 0)
        {
            schema["properties"] = props;
        }

        return schema;
    }

    /// <summary>
    /// Own and inherited properties, ancestors first. Walks any ParentType chain,
    /// stopping at cycles or unknown parents.
    /// </summary>
    private static IEnumerable<PropertyDefinition> InheritedProperties(
        NodeDefinition node,
        IReadOnlyDictionary<string, NodeDefinition>? nodesByUri)
    {
        var chain = new List<NodeDefinition> { node };
        var seen = new HashSet<string>(StringComparer.Ordinal) { node.Uri };

        var current = node;
        // The seen set stops cycles such as A to B to A, and an unknown parent ends the walk;
        // without nodesByUri only the node's own properties are returned.
        while (!string.IsNullOrEmpty(current.ParentType) &&
               nodesByUri != null &&
               seen.Add(current.ParentType) &&
               nodesByUri.TryGetValue(current.ParentType, out var parent))
        {
            // Ancestors go to the front so their properties come first; in BuildJsonSchema a
            // descendant's property with the same local name then overwrites the inherited one.
            chain.Insert(0, parent);
            current = parent;
        }

        return chain.SelectMany(n => n.Properties ?? Array.Empty<PropertyDefinition>());
    }

    // ---- Namespace extraction ----

    /// <summary>
    /// Split a full Atlas URI into its namespace base and the last segment of that base.
    /// e.g. "urn:atlas:ontology:ext:MTConnect:Device" → ("urn:atlas:ontology:ext:MTConnect", "MTConnect")
    /// </summary>
    public static (string? Namespace, string? LocalName) ExtractNamespace(string? uri)
    {
        if (string.IsNullOrEmpty(uri)) return (null, null);

        // The namespace is everything before the last colon. For "a:b:c" this gives ("a:b", "b");
        // a URI with no colon, or a leading one, has no namespace.
        var lastColon = uri.LastIndexOf(':');
        if (lastColon <= 0) return (null, null);

        var namespaceBase = uri[..lastColon];
        var segmentColon = namespaceBase.LastIndexOf(':');
        var segment = segmentColon >= 0 ? namespaceBase[(segmentColon + 1)..] : namespaceBase;

        return (namespaceBase, segment);
    }

    public static string? ExtractLocalName(string? uri)
    {
        if (string.IsNullOrEmpty(uri)) return null;
        var lastColon = uri.LastIndexOf(':');
        // With no colon the whole string is the local name.
        return lastColon >= 0 ? uri[(lastColon + 1)..] : uri;
    }

    // ---- JSON Schema helpers ----

    private static JsonObject BuildPropertySchema(
        PropertyDefinition prop,
        IReadOnlyDictionary<string, NodeDefinition>? nodesByUri)
    {
        // Compound-typed property: schema it with the nullable JSON type of the
        // compound's Value member, or leave it unspecified when that is unknown.
        if (prop.CompoundRange is { } compound)
        {
            var compoundType = CompoundValueJsonType(compound, nodesByUri);
            return compoundType is null
                ? new JsonObject()
                : new JsonObject { ["type"] = new JsonArray(compoundType, "null") };
        }

        // Object properties link to other instances, so their schema is just "object" and is not
        // nullable.
        if (prop.IsObjectProperty)
            return new JsonObject { ["type"] = "object" };

        var jsonType = JsonTypeForRange(prop.Range);
        if (jsonType == null)
            return new JsonObject();

        return new JsonObject
        {
            ["type"] = new JsonArray(jsonType, "null")
        };
    }

    /// <summary>
    /// JSON type for a compound's Value member: the XSD field override for
    /// Value when present, otherwise the ontology's own Value property range when
    /// that property is not a union, otherwise unspecified.
    /// </summary>
    private static string? CompoundValueJsonType(
        CompoundRangeSpec compound,
        IReadOnlyDictionary<string, NodeDefinition>? nodesByUri)
    {
        // An override for Value takes precedence over anything found in the ontology.
        if (compound.FieldTypeOverrides.TryGetValue("Value", out var overridden))
        {
            return JsonTypeForRange(overridden);
        }

        if (nodesByUri is not null &&
            nodesByUri.TryGetValue(compound.BaseCompoundUri, out var compoundNode))
        {
            var valueProp = compoundNode.Properties?
                .FirstOrDefault(p => string.Equals(ExtractLocalName(p.Uri), "Value", StringComparison.Ordinal));
            // A Value property with union members has no single JSON type, so it is left
            // unspecified.
            if (valueProp is not null && valueProp.UnionMembers is not { Count: > 0 })
            {
                return JsonTypeForRange(valueProp.Range);
            }
        }

        return null;
    }

    private static string? JsonTypeForRange(string? range)
    {
        // Matching is by substring in this order, so a range containing both "double" and "int"
        // maps to number; "int" also catches "integer" and "nonNegativeInteger". Anything else
        // that is not null becomes string.
        return range switch
        {
            null => null,
            var r when r.Contains("double") || r.Contains("float") || r.Contains("decimal") => "number",
            var r when r.Contains("integer") || r.Contains("long") || r.Contains("int") || r.Contains("nonNegativeInteger") || r.Contains("positiveInteger") => "integer",
            var r when r.Contains("boolean") => "boolean",
            _ => "string"
        };
    }

    private static string UtcNow() => I3xTimestamp.Now();
}
