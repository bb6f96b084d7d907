/*
 * Builds the catalog for one instance from its configured references. For each reference it makes
 * two client calls to get the tags (Timestamp interval type) and the measures (all other types),
 * plus the event schemes, and records the result under an "instance/key" binding path. A reference
 * to a folder walks the folder tree recursively, with a shared node budget. Each distinct (kind,
 * id) root gets one tag template and some period templates. Their wire forms are gathered into one
 * ordered list.
 */
using Microsoft.Extensions.Logging;
using Selravo.Connect.InfoHub.Client;

namespace Selravo.Connect.InfoHub;

internal static class InfoHubCatalog
{
    /// <summary>
    /// Node budget for one folder walk. Each folder, metric and event scheme visited costs one
    /// node.
    /// </summary>
    internal const int MaxWalkNodes = 5000;
    /// <summary>
    /// Passed to the measure queries so that they return only Timestamp entries, which the catalog
    /// treats as tags.
    /// </summary>
    private static readonly IReadOnlyCollection<InfoHubIntervalType> TagsOnly =
        [InfoHubIntervalType.Timestamp];
    /// <summary>
    /// Every interval type except Timestamp, so the two queries together cover every type without
    /// overlap.
    /// </summary>
    private static readonly IReadOnlyCollection<InfoHubIntervalType> MeasuresOnly =
        Enum.GetValues<InfoHubIntervalType>().Where(i => i != InfoHubIntervalType.Timestamp).ToArray();
    /// <summary>
    /// References are resolved one after another, in enumeration order. A failing client call
    /// escapes from here and stops the rest of the build.
    /// </summary>
    public static async Task<InfoHubCatalogResult> BuildAsync(
        string instanceId,
        InfoHubOptions opts,
        IInfoHubClient client,
        CancellationToken cancellationToken,
        ILogger? log = null)
    {
        var bindingPaths = new HashSet<string>(StringComparer.Ordinal);
        var resolutions = new Dictionary<string, InfoHubCatalogResolution>(StringComparer.Ordinal);
        var templates = new List<InfoHubTagTemplate>();
        var periodTemplates = new List<InfoHubPeriodTemplate>();
        var wireTemplates = new List<string>();
        var rootResolutions = new Dictionary<(InfoHubEntityKind Kind, int Id), InfoHubCatalogResolution>();

        // With no references, the result is returned with every collection empty.
        if (opts.References is null || opts.References.Count == 0)
        {
            return new InfoHubCatalogResult(bindingPaths, resolutions, templates, wireTemplates, rootResolutions, periodTemplates);
        }

        foreach (var (referenceKey, reference) in opts.References)
        {
            if (string.IsNullOrEmpty(referenceKey) || reference is null)
            {
                log?.LogWarning(
                    "InfoHub instance '{Id}': empty reference key or null reference options in References — skipping.",
                    instanceId);
                continue;
            }

            // The first reference that produces a given path wins. A later duplicate is logged and
            // skipped before any client call is made.
            var bindingPath = $"{instanceId}/{referenceKey}";
            if (!bindingPaths.Add(bindingPath))
            {
                log?.LogWarning(
                    "InfoHub instance '{Id}' reference '{Reference}': duplicate path; ignored.",
                    instanceId, referenceKey);
                continue;
            }

            var (tags, measures, eventSchemes) = await ResolveAsync(
                    instanceId, referenceKey, reference.Kind, reference.Id, client, cancellationToken, log)
                .ConfigureAwait(false);

            var resolution = new InfoHubCatalogResolution(
                ReferenceName: referenceKey,
                Kind: reference.Kind,
                Id: reference.Id,
                Tags: tags,
                Measures: measures,
                EventSchemes: eventSchemes);

            // Every accepted binding path gets a resolution, even when its root repeats an earlier
            // one.
            resolutions[bindingPath] = resolution;

            var rootKey = (reference.Kind, reference.Id);
            // Templates are built only for the first reference to a (kind, id) root. If a second
            // key names the same metric, it shares that root and adds no new templates.
            if (rootResolutions.TryAdd(rootKey, resolution))
            {
                var tagTemplate = InfoHubTagTemplate.Build(instanceId, reference.Kind, reference.Id);
                templates.Add(tagTemplate);
                wireTemplates.Add(tagTemplate.WireForm);
                // The period templates follow the tag template in the wire list, in the order
                // PeriodShapesFor yields them.
                foreach (var shape in PeriodShapesFor(resolution))
                {
                    var periodTemplate = InfoHubPeriodTemplate.Build(instanceId, reference.Kind, reference.Id, shape);
                    periodTemplates.Add(periodTemplate);
                    wireTemplates.Add(periodTemplate.WireForm);
                }
            }
        }

        return new InfoHubCatalogResult(bindingPaths, resolutions, templates, wireTemplates, rootResolutions, periodTemplates);
    }
    /// <summary>
    /// Only Measures and the resolution's own EventSchemes are checked here; Tags are ignored. For
    /// example, one measure with calendars plus one event scheme yields MeasureCalendar, then
    /// MeasureCalendarAttributes, then EventOccurrences.
    /// </summary>
    private static IEnumerable<InfoHubPeriodShape> PeriodShapesFor(InfoHubCatalogResolution resolution)
    {
        if (resolution.Measures.Any(m => m.Calendars is { Count: > 0 }))
        {
            yield return InfoHubPeriodShape.MeasureCalendar;
            yield return InfoHubPeriodShape.MeasureCalendarAttributes;
        }

        if (resolution.Measures.Any(m => m.EventSchemes is { Count: > 0 }))
        {
            yield return InfoHubPeriodShape.MeasureEvent;
        }

        if (resolution.EventSchemes.Count > 0)
        {
            yield return InfoHubPeriodShape.EventOccurrences;
        }
    }

    /// <summary>
    /// An unknown kind returns empty lists. Its root still gets a tag template but no period
    /// templates.
    /// </summary>
    private static async Task<(IReadOnlyList<InfoHubMeasure> Tags, IReadOnlyList<InfoHubMeasure> Measures, IReadOnlyList<InfoHubEventScheme> EventSchemes)> ResolveAsync(
        string instanceId, string referenceKey, InfoHubEntityKind kind, int id, IInfoHubClient client,
        CancellationToken ct, ILogger? log)
    {
        switch (kind)
        {
            case InfoHubEntityKind.Metric:
                var metricTags = await client.GetMetricMeasuresAsync(id, TagsOnly, cancellationToken: ct).ConfigureAwait(false);
                var metricMeasures = await client.GetMetricMeasuresAsync(id, MeasuresOnly, cancellationToken: ct).ConfigureAwait(false);
                return (metricTags, metricMeasures, Array.Empty<InfoHubEventScheme>());

            case InfoHubEntityKind.Event:
                var eventTags = await client.GetEventSchemeMeasuresAsync(id, TagsOnly, cancellationToken: ct).ConfigureAwait(false);
                var eventMeasures = await client.GetEventSchemeMeasuresAsync(id, MeasuresOnly, cancellationToken: ct).ConfigureAwait(false);
                // An event reference counts as its own event scheme, with an empty name. This
                // makes PeriodShapesFor emit EventOccurrences for it.
                var eventSchemes = new[] { new InfoHubEventScheme(id, string.Empty, null) };
                return (eventTags, eventMeasures, eventSchemes);

            case InfoHubEntityKind.Folder:
                var tags = new List<InfoHubMeasure>();
                var measures = new List<InfoHubMeasure>();
                // One walk object is shared by the whole recursion, so the budget and seen-folder
                // set cover the entire tree.
                var walk = new FolderWalk(MaxWalkNodes);
                await WalkFolderAsync(id, client, tags, measures, walk, ct).ConfigureAwait(false);
                // A capped walk still returns what it gathered, so the resolution holds a partial
                // list.
                if (walk.Capped)
                {
                    log?.LogWarning(
                        "InfoHub instance '{Id}' reference '{Reference}': the folder walk beneath folder {FolderId} " +
                        "hit the {Cap}-node cap; the resolved Tag/Measure list is TRUNCATED. Narrow the reference " +
                        "to a Metric/EventScheme or a smaller folder.",
                        instanceId, referenceKey, id, walk.Cap);
                }
                return (tags, measures, walk.EventSchemes);

            default:
                return (Array.Empty<InfoHubMeasure>(), Array.Empty<InfoHubMeasure>(), Array.Empty<InfoHubEventScheme>());
        }
    }

    private static async Task WalkFolderAsync(
        int folderId, IInfoHubClient client,
        List<InfoHubMeasure> tags, List<InfoHubMeasure> measures, FolderWalk walk,
        CancellationToken ct)
    {
        // The walk is depth-first. A folder's metrics come first, then its event schemes, then
        // each child folder in turn.
        if (walk.Capped) return;
        // A folder is marked seen before its cost is charged. A folder reached again through
        // another parent, or through a cycle, is skipped without using budget.
        if (!walk.SeenFolders.Add(folderId)) return;
        if (!walk.TryVisit()) return;

        var metrics = await client.GetMetricsAsync(folderId, ct).ConfigureAwait(false);
        foreach (var metric in metrics)
        {
            // Running out of budget midway returns at once. The folder's remaining metrics, event
            // schemes and children are not visited.
            if (!walk.TryVisit()) return;
            tags.AddRange(await client.GetMetricMeasuresAsync(metric.Id, TagsOnly, cancellationToken: ct).ConfigureAwait(false));
            measures.AddRange(await client.GetMetricMeasuresAsync(metric.Id, MeasuresOnly, cancellationToken: ct).ConfigureAwait(false));
        }

        var eventSchemes = await client.GetEventSchemesAsync(folderId, ct).ConfigureAwait(false);
        foreach (var eventScheme in eventSchemes)
        {
            if (!walk.TryVisit()) return;
            // The scheme is recorded before its measures are fetched, so it is kept even if those
            // calls fail.
            walk.EventSchemes.Add(eventScheme);
            tags.AddRange(await client.GetEventSchemeMeasuresAsync(eventScheme.Id, TagsOnly, cancellationToken: ct).ConfigureAwait(false));
            measures.AddRange(await client.GetEventSchemeMeasuresAsync(eventScheme.Id, MeasuresOnly, cancellationToken: ct).ConfigureAwait(false));
        }

        var children = await client.GetChildFoldersAsync(folderId, ct).ConfigureAwait(false);
        foreach (var child in children)
        {
            await WalkFolderAsync(child.Id, client, tags, measures, walk, ct).ConfigureAwait(false);
            // This check keeps later siblings from being visited after a deeper call has hit the
            // cap.
            if (walk.Capped) return;
        }
    }

    private sealed class FolderWalk
    {
        public FolderWalk(int cap) { Cap = cap; }
        public int Cap { get; }
        public int Visited { get; private set; }
        public bool Capped { get; private set; }
        public HashSet<int> SeenFolders { get; } = new();
        public List<InfoHubEventScheme> EventSchemes { get; } = new();

        /// <summary>
        /// Only a refused visit sets Capped. With Cap 5000, the 5000th call succeeds and the 5001st
        /// sets Capped. A walk that needs exactly 5000 nodes is therefore never reported as capped.
        /// </summary>
        public bool TryVisit()
        {
            if (Visited >= Cap)
            {
                Capped = true;
                return false;
            }
            Visited++;
            return true;
        }
    }
}
