using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// Explorer twin-tree browsing for the ATLAS § 6.7 measure model: World → View → HierarchyRoots →
/// Instance → Measure, with Instance → Instance recursion for containment chains.
/// </summary>
/// <remarks>
/// <para>
/// Hierarchy roots come from an R1.0 hierarchy substitute: the view (default
/// <c>"instances"</c>) is the ENTRY SET of all World instances and the Hierarchy edges are the
/// inverse of the containment edges (<c>ListRelationshipTypes</c> → the rel-types marked
/// <see cref="AtlasRelationshipType.IsContainment"/>; <c>ListEdgeTargets</c> → every containment
/// edge's target). A root is an entry element that is never a containment target — on
/// heterogeneous synthetic graphs some such roots carry no measures, and they are still listed
/// (measure children may legitimately be empty). No Hierarchy table is read.
/// </para>
/// <para>
/// Node-id scheme — single rule across World/View/HierarchyRoots/Children: every
/// WORLD-RESOLVABLE node id is a fixed-depth <c>W␟&lt;branch&gt;␟&lt;domain&gt;␟V␟&lt;view&gt;</c>
/// followed by typed fixed-width segments, so any id alone recovers the world by POSITION (depth
/// 2): instance <c>…V␟&lt;view&gt;␟I␟&lt;typeUri&gt;␟&lt;elementId&gt;</c> (view = instances view,
/// or the parent's view for contained/hierarchy instances), measure
/// <c>…␟M␟&lt;elementId&gt;␟&lt;propertyUri&gt;</c>. Recursion never minus-strips or searches:
/// for a child-load id the W-anchored prefix is the parent node's own id (W…V…[…I…]) and the
/// typed tail is exactly the element to load.
/// </para>
/// <para>
/// Search is bounded and hierarchy-rooted: the name-matching measure
/// (instance label / element id / measure label, case-insensitive) set is computed per world by
/// fetching PROPERTIES at the exact contributing types — instances hold literal typeUris, and
/// <c>AtlasTypeHierarchy.ApplicableTypeUris</c> +
/// <c>ListProperties(worldKeys = applicable)</c> is always EXACT (mirrors
/// <c>AtlasMeasureProvider.InstantiateAtAsync</c>) — NEVER per-name discovery probing. The scan
/// covers ALL compiled worlds, bounded by a scan cap so the set is finite. Full ancestor parents
/// are then emitted closed — each distinct matched instance once, in the stable children-node id
/// (prefix + W-anchored tail), and each matched measure child carrying its injected Binding.
/// A scan that hit the cap, or matched more than one page, is surfaced via
/// SearchResultPage.Truncated; pagination is a documented deferral (ATLAS § 9).
/// </para>
/// <para>
/// Team-less worlds: when only ONE world is compiled, levels under it are emitted at the world's
/// own parent (result root / the world node); when several are compiled, each is a World node.
/// Every measure emitted here carries its WorldKey in its binding.
/// </para>
/// </remarks>
internal sealed class AtlasBrowsableDataService : ICanBrowse
{
    private readonly string _sourceId;
    private readonly AtlasSourceDetails _details;
    private readonly Func<IAtlasApiClient> _clientAccessor;
    private readonly ILogger<AtlasBrowsableDataService> _logger;

    /// <summary>The W-anchored id is <c>W␟&lt;branch&gt;␟&lt;domain&gt;␟V␟&lt;view&gt;</c> — branch/domain escaped, view a internal literal.</summary>
    private const char US = '\u001F';
    private const string InstancesView = "instances";
    /// <summary>Scan cap — the search candidate set is finite; a fired cap is reported via <c>Truncated</c>.</summary>
    private const int ScanCap = 5000;
    /// <summary>Default search page size when the request leaves <see cref="SourceSearchRequest.PageSize"/> null.</summary>
    private const int DefaultSearchPageSize = 50;
    /// <summary>Hard ceiling on a search page (caller-provided size is clamped to this).</summary>
    private const int MaxSearchPageSize = 200;

    public AtlasBrowsableDataService(
        string sourceId,
        AtlasSourceDetails details,
        Func<IAtlasApiClient> clientAccessor,
        ILogger<AtlasBrowsableDataService> logger)
    {
        _sourceId = sourceId;
        _details = details;
        _clientAccessor = clientAccessor;
        _logger = logger;
    }

    //
    // Id scheme (positional — the parser recovers the world by depth, never minus-strips)
    //

    private static string WorldSeg(string branch, string domain)
        => $"W{US}{Uri.EscapeDataString(branch)}{US}{Uri.EscapeDataString(domain)}";

    private static string ViewSeg(string worldPrefix, string view)
        => $"{worldPrefix}{US}V{US}{view}";

    private static string InstanceId(string prefix, string typeUri, string elementId)
        => $"{prefix}{US}I{US}{Uri.EscapeDataString(typeUri)}{US}{Uri.EscapeDataString(elementId)}";

    private static string MeasureId(string prefix, string elementId, string propertyUri)
        => $"{prefix}{US}M{US}{Uri.EscapeDataString(elementId)}{US}{Uri.EscapeDataString(propertyUri)}";

    //
    // Browse: children
    //

    public async Task<Result<IList<SourceNode>>> GetChildrenAsync(string? parentId, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrEmpty(parentId))
                return Ok(await WorldLevelAsync(ct));                              // null parent → world level

            // Splitting on the unit separator only works because branch, domain, type URIs,
            // element ids and property URIs are percent-escaped, so none can hold a raw separator.
            // The view is inserted unescaped, so it must never contain one either.
            var parts = parentId.Split(US);
            // Ids that are not W-anchored belong to another source. They yield an empty list
            // rather than an error.
            if (parts.Length < 3 || parts[0] != "W")
                return Ok(new List<SourceNode>());                                  // not ours

            // Branch and domain always sit at positions 1 and 2, however deep the id is. That lets
            // any node id, including nested instance ids, recover its world without walking the
            // chain.
            var world = new AtlasWorld(Uri.UnescapeDataString(parts[1]), Uri.UnescapeDataString(parts[2]));
            // A bare world id, for example "W␟main␟plant", has exactly three parts. It is only
            // produced when several worlds are compiled.
            if (parts.Length == 3)
                return Ok(await ViewLevelAsync(world, parentId, ct));               // World → View
            if (parts.Length < 5 || parts[3] != "V")
                return Ok(new List<SourceNode>());                                  // not ours

            var view = parts[4];
            // A view id such as "W␟b␟d␟V␟instances" has five parts.
            if (parts.Length == 5)
                return Ok(await HierarchyRootsAsync(world, view, parentId, ct));    // View → HierarchyRoots(root)

            // Instance → Instance* + Measure*: the tail is always the element (typed width ⇒ the
            // parser never searches); the root cause is the W anchor, structurally guaranteed by
            // the id scheme — no presence checks.
            if (parts.Length >= 8 && parts[^3] == "I")
                return Ok(await InstanceChildrenAsync(world, parentId,
                    Uri.UnescapeDataString(parts[^2]), Uri.UnescapeDataString(parts[^1]), ct));

            // M1 leaves (no children) and the transition-framed edge targets/types (out of M1
            // scope — referenced elements load directly by their world anchor).
            return Ok(new List<SourceNode>());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AtlasBrowsableDataService: GetChildrenAsync failed for source '{SourceId}', parent '{ParentId}'",
                _sourceId, parentId);
            // Any failure, including a cancellation surfaced as an exception, is logged and
            // reported as success with no children. A caller therefore cannot tell an error from
            // an empty node.
            return Ok(new List<SourceNode>());
        }
    }

    //
    // Search
    //

    public async Task<Result<SearchResultPage<SourceNode>>> SearchAsync(SourceSearchRequest request, CancellationToken ct)
    {
        try
        {
            // A requested size of 0 becomes 1 and 500 becomes 200. Null uses 50.
            var pageSize = request.PageSize is { } requested
                ? Math.Clamp(requested, 1, MaxSearchPageSize)
                : DefaultSearchPageSize;

            var (matches, capHit) = await ScanMeasuresAsync(request.Query, ct);
            // With a page of 50 and 73 matches, the page holds 50 matches and Truncated is true.
            // With exactly 50 matches and no cap hit, Truncated is false.
            var truncated = capHit || matches.Count > pageSize;

            // The page is cut by measure matches, not by emitted nodes. The returned list also
            // holds one instance node per distinct instance, so it can be longer than pageSize.
            var pageMatches = matches.Take(pageSize).ToList();
            return Result.Success<SearchResultPage<SourceNode>>(
                new SearchResultPage<SourceNode>(BuildParentClosed(pageMatches), null, TotalCount: null, Truncated: truncated));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AtlasBrowsableDataService: SearchAsync failed for source '{SourceId}'", _sourceId);
            // A failed search returns an empty page flagged as truncated, not an error.
            return Result.Success<SearchResultPage<SourceNode>>(
                new SearchResultPage<SourceNode>(Array.Empty<SourceNode>(), null, TotalCount: null, Truncated: true));
        }
    }

    /// <summary>
    /// Bounded measure scan across all worlds: instances whose label /
    /// elementId / measure label contains the query (case-insensitive). Instance label matching is
    /// client-side; measure-label matching works on the PROPERTIES of the exact
    /// contributing types per instance — instances hold literal typeUris and
    /// <see cref="AtlasTypeHierarchy.ApplicableTypeUris"/> + <c>ListProperties(worldKeys = exact)</c>
    /// is always exact. Returns (matches, true) when the hard cap fired mid-scan.
    /// </summary>
    private async Task<(List<MeasureMatch> Matches, bool Truncated)> ScanMeasuresAsync(string? query, CancellationToken ct)
    {
        var client = _clientAccessor();
        var matches = new List<MeasureMatch>();
        var worlds = await client.ListCompiledWorldsAsync(ct);

        foreach (var world in worlds)
        {
            ct.ThrowIfCancellationRequested();
            var (branch, domain) = (world.Branch, world.Domain);
            // Search always addresses instances through the instances view. Its ids therefore
            // match the ones browsing produces under the same world.
            const string view = InstancesView;
            var viewPrefix = ViewSeg(WorldSeg(branch, domain), view);
            var instances = await client.ListInstancesAsync(branch, domain, null, false, ct);
            // Worlds with no instances skip the type and property calls entirely.
            if (instances.Count == 0)
                continue;
            var allTypes = await client.ListEntityTypesAsync(branch, domain, ct);

            // Properties per exact contributing type — instances hold literal typeUris, and the
            // per-type set is fetched once (the scan as a whole is bounded by the cap).
            var measuresByType = new Dictionary<string, IReadOnlyList<AtlasMeasure>>(StringComparer.Ordinal);
            foreach (var instance in instances)
            {
                ct.ThrowIfCancellationRequested();
                // Properties are cached per literal type URI, compared ordinally, for the current
                // world only. Instances sharing a type cost one property call between them.
                if (!measuresByType.TryGetValue(instance.TypeUri, out var measures))
                {
                    var applicable = AtlasTypeHierarchy.ApplicableTypeUris(instance.TypeUri, allTypes);
                    measures = await client.ListPropertiesAsync(branch, domain, applicable, ct);
                    measuresByType[instance.TypeUri] = measures;
                }

                foreach (var measure in measures)
                {
                    if (!Matches(query, instance, measure))
                        continue;
                    matches.Add(new MeasureMatch(branch, domain, viewPrefix, instance, measure));
                    // The check runs after each add, so a fired cap returns exactly 5000 matches.
                    // The remaining worlds and instances are not scanned.
                    if (matches.Count >= ScanCap)
                        return (matches, true);          // cap fired — candidate set finite, caller-visible
                }
            }
        }
        return (matches, false);
    }

    private static bool Matches(string? query, AtlasInstance instance, AtlasMeasure measure)
    {
        // A null, empty or whitespace query matches every measure of every instance. Such a search
        // reaches the cap on any world with more than 5000 instance-measure pairs.
        if (string.IsNullOrWhiteSpace(query)) return true;
        return Contains(instance.Label, query)
            || Contains(instance.ElementId, query)
            || Contains(measure.Label, query);
    }

    /// <summary>
    /// A null or empty label or element id never matches.
    /// </summary>
    private static bool Contains(string value, string query)
        => !string.IsNullOrEmpty(value) && value.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Full ancestor parents are then emitted closed: each distinct matched instance once (stable
    /// children-node id), then its matched measures with Bindings. Every id is a child-load id —
    /// the parser recovers the world from the W anchor by position, no minus-stripping.
    /// </summary>
    private static List<SourceNode> BuildParentClosed(IReadOnlyList<MeasureMatch> matches)
    {
        var nodes = new List<SourceNode>();
        var emittedInstances = new HashSet<string>(StringComparer.Ordinal);
        // Matches arrive grouped by instance in scan order. Each instance node is emitted once,
        // before its first matched measure, and its later measures follow it.
        foreach (var (branch, domain, viewPrefix, instance, measure) in matches)
        {
            var instanceNodeId = InstanceId(viewPrefix, instance.TypeUri, instance.ElementId);
            if (emittedInstances.Add(instanceNodeId))
                nodes.Add(MakeInstanceNode(viewPrefix, null, instance));
            nodes.Add(MakeMeasureNode(branch, domain, instanceNodeId, instance.ElementId, measure));
        }
        return nodes;
    }

    //
    // Levels
    //

    private async Task<List<SourceNode>> WorldLevelAsync(CancellationToken ct)
    {
        // Sorting by domain, then branch, ordinally, keeps the world list stable between calls
        // whatever order the server returns.
        var worlds = (await _clientAccessor().ListCompiledWorldsAsync(ct))
            .OrderBy(w => w.Domain, StringComparer.Ordinal)
            .ThenBy(w => w.Branch, StringComparer.Ordinal)
            .ToList();
        return worlds.Count switch
        {
            0 => new List<SourceNode>(),
            // Team-less server: a single compiled world's levels are emitted at the root.
            1 => await ViewLevelAsync(worlds[0], null, ct),
            _ => worlds.Select(MakeWorldNode).ToList(),
        };
    }

    private async Task<List<SourceNode>> ViewLevelAsync(AtlasWorld world, string? emittingParentId, CancellationToken ct)
    {
        // R1.0 has no view-catalog verb: the string — the entry set. One view, no children, by design.
        var views = ResolveViews();
        // Only the first view is used, so the view level adds no node of its own and goes straight
        // to roots.
        return await HierarchyRootsAsync(world, views[0], emittingParentId, ct);
    }

    private List<string> ResolveViews()
    {
        // R1.0 has no view-catalog verb: a one-element list of the entry set.
        return [InstancesView];
    }

    /// <summary>
    /// Hierarchy roots of <paramref name="view"/>: the view's entry set (the instances view is all
    /// World instances) minus every element that is the target of a containment edge — roots,
    /// never missing, measure-less roots still tree-addressable children. One hierarchy join: the
    /// R1.0 Hierarchy substitute is the inverse of containment — rel-types marked
    /// <see cref="AtlasRelationshipType.IsContainment"/> (server-resolved flag), their edges'
    /// targets as the contained set.
    /// </summary>
    private async Task<List<SourceNode>> HierarchyRootsAsync(AtlasWorld world, string view, string? emittingParentId, CancellationToken ct)
    {
        var (branch, domain) = (world.Branch, world.Domain);
        var viewPrefix = ViewSeg(WorldSeg(branch, domain), view);
        var instances = await _clientAccessor().ListInstancesAsync(branch, domain, null, false, ct);
        // An empty world returns before the relationship-type and edge calls.
        if (instances.Count == 0)
            return new List<SourceNode>();

        var contained = await ContainedElementIdsAsync(branch, domain, ct);
        // Roots keep the server's instance order. An instance contained by anything, under any
        // containment type, is excluded; a world whose containment forms only cycles shows no
        // roots.
        return instances
            .Where(i => !contained.Contains(i.ElementId))
            .Select(i => MakeInstanceNode(viewPrefix, emittingParentId, i))
            .ToList();
    }

    /// <summary>ElementIds that are the target of a containment edge in the world — the complement of the hierarchy roots.</summary>
    private async Task<HashSet<string>> ContainedElementIdsAsync(string branch, string domain, CancellationToken ct)
    {
        var client = _clientAccessor();
        var relTypes = await client.ListRelationshipTypesAsync(branch, domain, ct);
        var containmentTypeUris = relTypes.Where(rt => rt.IsContainment).Select(rt => rt.Uri).ToHashSet(StringComparer.Ordinal);
        // Without containment types, the edge list is not fetched and every instance is a root.
        if (containmentTypeUris.Count == 0)
            return new HashSet<string>();                                  // no hierarchy ⇒ every entry is a root

        var edges = await client.ListEdgeTargetsAsync(branch, domain, ct);
        return edges.Where(e => containmentTypeUris.Contains(e.RelationshipTypeUri))
            .Select(e => e.TargetElementId).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Instance → Instance* (contained instances, via edges up) + Measure* (properties AT the
    /// instance's literal typeUri, via hierarchy walk up) — ATLAS § 6.7. Ids are child-load ids
    /// (tail = the instance being loaded); grandchildren re-derive the path from the chain of ids,
    /// never minus-strip.
    /// </summary>
    private async Task<List<SourceNode>> InstanceChildrenAsync(
        AtlasWorld world, string instanceNodeId, string typeUri, string elementId, CancellationToken ct)
    {
        var client = _clientAccessor();
        var (branch, domain) = (world.Branch, world.Domain);
        // Containment children: the reverse link of each containment edge (targets only, no type rows).
        var relTypes = await client.ListRelationshipTypesAsync(branch, domain, ct);
        var containmentTypeUris = relTypes.Where(rt => rt.IsContainment).Select(rt => rt.Uri).ToHashSet(StringComparer.Ordinal);
        var edges = await client.ListRelationshipsAsync(branch, domain, elementId, ct);
        // Only outgoing containment edges from this element count. Their targets become children,
        // and duplicate edges to the same target yield duplicate child nodes.
        var targetIds = edges.Where(e => containmentTypeUris.Contains(e.RelationshipTypeUri))
            .Select(e => e.TargetElementId).ToList();
        // Target instances are fetched concurrently. Targets the server returns as null are
        // dropped silently.
        var targets = await Task.WhenAll(targetIds.Select(t => client.GetInstanceAsync(branch, domain, t, ct)))
            .ConfigureAwait(false);
        // The child id is built on this instance's own id, so each level appends another I-triple.
        // The world stays recoverable by position and the last three segments always name the
        // child.
        var contained = targets.Where(i => i is not null).Select(i => MakeInstanceNode(instanceNodeId, instanceNodeId, i!));

        // Measures at the instance's literal typeUri — the exact contributing type set
        // (ApplicableTypeUris) is always exact; no per-name discovery probing.
        var allTypes = await client.ListEntityTypesAsync(branch, domain, ct);
        var applicable = AtlasTypeHierarchy.ApplicableTypeUris(typeUri, allTypes);
        var measures = (await client.ListPropertiesAsync(branch, domain, applicable, ct))
            .Select(m => MakeMeasureNode(branch, domain, instanceNodeId, elementId, m));

        // Contained instances come first, then measures, matching the order the tree shows.
        return contained.Concat(measures).ToList();
    }

    //
    // Node factories (choice per § 6.7; semantics are non-normative, semit.v9 § 0)
    //

    private static SourceNode MakeWorldNode(AtlasWorld world) => new()
    {
        Id = WorldSeg(world.Branch, world.Domain),
        Text = $"{world.Domain} @ {world.Branch}",
        Kind = SourceNodeKind.Folder,              // § 6.7: World — container, no measurement
        Icon = NodeIcon.Folder,
        ParentId = null,
        Children = true,
    };

    /// <summary>
    /// Instance node — Substructure/Hierarchical (an Instance is an element/substructure):
    /// loadable child-load node (Instance* / Measure*), default icon. Id =
    /// <c>{viewPrefix}␟I␟{typeUri}␟{elementId}</c> where viewPrefix = W-anchored W␟branch␟domain␟V␟view.
    /// </summary>
    private static SourceNode MakeInstanceNode(string idPrefix, string? parentId, AtlasInstance instance) => new()
    {
        Id = InstanceId(idPrefix, instance.TypeUri, instance.ElementId),
        Text = instance.Label,
        Kind = SourceNodeKind.Folder,             // an Instance IS an element/substructure
        Icon = NodeIcon.Default,
        ParentId = parentId,
        Children = true,                           // contained Instance* + Measure* items — loadable
    };

    /// <summary>
    /// Measure leaf — "Access Sample Data on a Threshold": Kind = Item (sample-data access),
    /// icon by measure kind. Id = child-load id injective over (view, tail element, property): prefix
    /// (…V␟view[␟I␟…], EXCLUDING the measured element) + <c>␟M␟{element}␟{property}</c>. Binding
    /// = { branch, domain, element, property } per ATLAS § 6.7.
    /// </summary>
    private static SourceNode MakeMeasureNode(string branch, string domain, string instanceNodeId, string elementId, AtlasMeasure measure)
    {
        // The binding carries only branch, domain, element and property. The view and containment
        // path are not part of it, so two measure nodes for the same element and property bind to
        // the same data.
        var binding = new AtlasBinding(branch, domain, elementId, measure.PropertyUri);
        return new SourceNode
        {
            Id = MeasureId(instanceNodeId, elementId, measure.PropertyUri),
            Text = $"{AtlasMeasureSelector.LocalName(elementId)}.{measure.Label}",
            Kind = SourceNodeKind.Item,
            Icon = IconFor(measure.Kind),
            ParentId = instanceNodeId,
            Children = false,
            Binding = JsonSerializer.SerializeToElement(binding),
        };
    }

    /// <summary>
    /// Any kind other than State, Boolean or Text, including kinds added later, gets the generic
    /// value icon.
    /// </summary>
    private static NodeIcon IconFor(AtlasMeasureKind kind) => kind switch
    {
        AtlasMeasureKind.State => NodeIcon.State,
        AtlasMeasureKind.Boolean => NodeIcon.Boolean,
        AtlasMeasureKind.Text => NodeIcon.Text,
        _ => NodeIcon.Numeric,
    };

    //
    // Result helpers
    //

    private static Result<IList<SourceNode>> Ok(List<SourceNode> nodes) => Result.Success<IList<SourceNode>>(nodes);

    /// <summary>One name-matching measure of an instance, tagged with the world it belongs to.</summary>
    private readonly record struct MeasureMatch(string Branch, string Domain, string ViewPrefix, AtlasInstance Instance, AtlasMeasure Measure);
}
