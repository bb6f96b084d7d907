using System.Linq;
using System.Text.Json;

using Microsoft.Extensions.Logging;

using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Historian.Shared;

namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Implements <see cref="ICanBrowse"/> for the Historian source.
/// Browses datasets, tags, and metadata from the Historian via the <see cref="IHistorianBrowseClient"/>.
/// Internal — never crosses the source-package boundary.
/// </summary>
internal sealed class HistorianBrowsableDataService : ICanBrowse
{
    private readonly string _sourceId;
    private readonly IHistorianBrowseClient _client;
    private readonly ILogger<HistorianBrowsableDataService> _logger;
    private readonly IPluginHealthReporter _health;
    private readonly int _maxScanResults;

    private const int DefaultMaxScanResults = 5000;

    /// <summary>
    /// Bucket key under which the Historian client groups the tags it classifies as system tags.
    /// </summary>
    private const string SystemBucket = "System";

    /// <summary>
    /// Browse defaults for the Historian source: surface the user's own instruments,
    /// with historian system tags reachable by deselecting the filter.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DefaultBrowseFilters =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["TagType"] = "User",
        };

    public HistorianBrowsableDataService(
        string sourceId,
        IHistorianBrowseClient client,
        ILogger<HistorianBrowsableDataService> logger,
        IPluginHealthReporter health,
        int maxScanResults = DefaultMaxScanResults)
    {
        _sourceId = sourceId;
        _client = client;
        _logger = logger;
        _health = health;
        _maxScanResults = maxScanResults;
    }

    /// <summary>
    /// A zero or negative configured limit still scans at least one tag, so the scan cannot return
    /// capped and empty before reading anything.
    /// </summary>
    private int ScanCap => Math.Max(1, _maxScanResults);

    public async Task<Result<IList<SourceNode>>> GetChildrenAsync(string? parentId, CancellationToken ct)
        => await BuildNativeChildrenAsync(parentId, ct);

    private async Task<Result<IList<SourceNode>>> BuildNativeChildrenAsync(string? parentId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(parentId))
        {
            var datasets = await _client.GetDatasetsAsync(ct);
            if (datasets == null)
            {
                _logger.LogWarning("HistorianBrowsableDataService: GetDatasetsAsync returned null for source '{SourceId}'", _sourceId);
                _health.ReportUnhealthy("Cannot list datasets: the Historian did not answer. Browse is returning nothing.");
                // A null dataset list is reported as unhealthy but still returned as success with
                // no nodes. The caller sees an empty tree, not a failure.
                return Result.Success<IList<SourceNode>>(Array.Empty<SourceNode>());
            }
            // Health is reset to healthy on every answered dataset list, so an earlier unhealthy
            // report clears once the historian replies.
            _health.ReportHealthy();
            return Result.Success<IList<SourceNode>>(datasets
                .Where(d => !string.IsNullOrEmpty(d.Name))
                .Select(d => MakeDatasetNode(d.Name))
                .ToList());
        }

        // Only a dataset id has children. A tag id, or an id that does not parse, yields an empty
        // list rather than an error.
        if (!HistorianNodeId.TryParse(parentId, out var datasetName, out var tagName) || tagName is not null)
        {
            return Result.Success<IList<SourceNode>>(Array.Empty<SourceNode>());
        }

        var tagsResult = await TryGetTagsAsync(datasetName, null, ct);
        if (!tagsResult.IsSuccess)
        {
            return Result.Failure<IList<SourceNode>>(tagsResult.Error!);
        }
        return Result.Success<IList<SourceNode>>(tagsResult.Value!
            .Where(t => !string.IsNullOrEmpty(t.Tag.Name))
            .Select(t => MakeTagNode(datasetName, t.Tag, t.IsSystem))
            .ToList());
    }

    public async Task<Result<SearchResultPage<SourceNode>>> SearchAsync(
        SourceSearchRequest request, CancellationToken ct)
    {
        // Page size defaults to 50 and is held to 1..200. For example, a request for 0 gives 1 and
        // a request for 500 gives 200.
        var pageSize = Math.Clamp(request.PageSize ?? 50, 1, 200);

        var allResult = await ScanAllTagsAsync(ct);
        if (!allResult.IsSuccess)
        {
            return Result.Failure<SearchResultPage<SourceNode>>(allResult.Error!);
        }

        var matches = allResult.Value!.Tags
            .Where(t => !string.IsNullOrEmpty(t.Tag.Name))
            .Where(t => MatchesQuery(t.Tag, request.Query))
            .Where(t => PassesMetadataFilters(t.Tag, t.IsSystem, request.MetadataFilters))
            .ToList();

        // Capped means the scan stopped early, so more matching tags may exist beyond those seen.
        // In that case hasMore stays true even when fewer than pageSize matches came back.
        var hasMore = allResult.Value!.Capped || matches.Count > pageSize;

        var window = matches.Take(pageSize).ToList();
        var nodes = BuildNativeParentClosed(window);
        return Result.Success<SearchResultPage<SourceNode>>(
            new SearchResultPage<SourceNode>(nodes, null, null, hasMore));
    }

    private IReadOnlyList<SourceNode> BuildNativeParentClosed(
        IReadOnlyList<(string Dataset, Tag Tag, bool IsSystem)> matches)
    {
        var nodes = new List<SourceNode>();
        var added = new HashSet<string>(StringComparer.Ordinal);
        // Each dataset node is emitted once, just before its first matching tag, so every tag's
        // parent precedes it in the page. Matches are grouped by dataset because the scan walks
        // datasets in order.
        foreach (var (dataset, tag, isSystem) in matches)
        {
            if (added.Add(dataset))
            {
                nodes.Add(MakeDatasetNode(dataset));
            }
            nodes.Add(MakeTagNode(dataset, tag, isSystem));
        }
        return nodes;
    }

    /// <summary>
    /// Enumerates every tag for the in-service search path, stopping once the scan cap is reached.
    /// Tags the historian classifies as system tags are kept, flagged as system via the bucket key.
    /// </summary>
    private async Task<Result<(List<(string Dataset, Tag Tag, bool IsSystem)> Tags, bool Capped)>> ScanAllTagsAsync(CancellationToken ct)
    {
        var datasets = await _client.GetDatasetsAsync(ct);
        var all = new List<(string Dataset, Tag Tag, bool IsSystem)>();
        if (datasets == null)
        {
            _logger.LogWarning("HistorianBrowsableDataService: GetDatasetsAsync returned null for source '{SourceId}' during scan", _sourceId);
            _health.ReportUnhealthy("Cannot list datasets: the Historian did not answer. Search is returning nothing.");
            // Same handling as browse. The search reports health and returns an uncapped empty
            // scan, so the search yields an empty page with hasMore false.
            return Result.Success((all, false));
        }
        _health.ReportHealthy();

        var cap = ScanCap;
        foreach (var dataset in datasets)
        {
            if (string.IsNullOrEmpty(dataset.Name))
            {
                continue;
            }
            // Search passes swallowFailure so one failing dataset is logged and skipped instead of
            // failing the whole search. Browsing a single dataset passes no flag, so the failure
            // reaches the caller.
            var tagsResult = await TryGetTagsAsync(dataset.Name, null, ct, swallowFailure: true);
            if (!tagsResult.IsSuccess)
            {
                continue;
            }
            foreach (var (tag, isSystem) in tagsResult.Value!)
            {
                // The cap is checked before each add, so the list holds exactly cap tags when
                // truncated. With cap 5000, tag 5001 triggers the return, and the remaining
                // datasets are never requested.
                if (all.Count >= cap)
                {
                    _logger.LogWarning(
                        "HistorianBrowsableDataService: in-service scan for source '{SourceId}' hit the {Cap}-tag cap; results truncated.",
                        _sourceId, cap);
                    return Result.Success((all, true));
                }
                all.Add((dataset.Name, tag, isSystem));
            }
        }
        return Result.Success((all, false));
    }

    /// <summary>
    /// Tags of a dataset, paired with whether each one belongs to the Historian system bucket.
    /// </summary>
    private async Task<Result<List<(Tag Tag, bool IsSystem)>>> TryGetTagsAsync(
        string dataset, string? contains, CancellationToken ct, bool swallowFailure = false)
    {
        try
        {
            var page = await _client.GetTagsAsync(dataset, contains, ct);
            return Result.Success(page
                .SelectMany(bucket => bucket.Value.Select(
                    tag => (Tag: tag, IsSystem: string.Equals(bucket.Key, SystemBucket, StringComparison.OrdinalIgnoreCase))))
                .ToList());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HistorianBrowsableDataService: GetTagsAsync failed for source '{SourceId}', dataset '{Dataset}'", _sourceId, dataset);
            if (swallowFailure)
            {
                // With swallowFailure set, the failure is logged but reported as an empty tag
                // list. The scan loop's IsSuccess check then never sees it as a failure.
                return Result.Success(new List<(Tag Tag, bool IsSystem)>());
            }
            return Result.Failure<List<(Tag Tag, bool IsSystem)>>(Error.EntityNotRetrieved("Dataset", dataset, ex.Message));
        }
    }

    private static SourceNode MakeDatasetNode(string dataset) => new()
    {
        Id = HistorianNodeId.Make(dataset),
        Text = dataset,
        Kind = SourceNodeKind.Folder,
        Icon = NodeIcon.Folder,
        ParentId = null,
        Children = true,
    };

    private SourceNode MakeTagNode(string dataset, Tag tag, bool isSystem)
    {
        var unit = ResolveUom(tag);
        var fields = BuildFields(tag, unit, isSystem);
        var states = ResolveStates(tag);
        return new SourceNode
        {
            Id = HistorianNodeId.Make(dataset, tag.Name),
            Text = tag.Name,
            Kind = SourceNodeKind.Item,
            Icon = IconForDataType(tag.DataType),
            ParentId = HistorianNodeId.Make(dataset),
            Children = false,
            Description = tag.Description,
            DefaultFilters = DefaultBrowseFilters,
            Binding = JsonSerializer.SerializeToElement(new HistorianBinding(dataset, tag.Name)),
            Type = tag.DataType,
            Unit = unit,
            Alias = null,
            Fields = fields,
            States = states,
        };
    }

    /// <summary>
    /// The historian's discovered fields plus the card fields it implies themselves.
    /// <c>TagType</c> carries the <c>System</c>/<c>User</c> split the Historian client classifies
    /// so it can be filtered; <c>Type</c> and <c>Unit</c> are the same values the card shows, kept
    /// here so they filter the way they read.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildFields(Tag tag, string? unit, bool isSystem)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (tag.Fields is not null)
        {
            foreach (var kvp in tag.Fields)
            {
                // Discovered fields are copied first, so the Type, Unit and TagType entries set
                // afterwards overwrite any discovered field with the same name, compared
                // case-insensitively.
                fields[kvp.Key] = kvp.Value;
            }
        }
        if (tag.DataType is not null)
        {
            fields["Type"] = tag.DataType;
        }
        if (unit is not null)
        {
            fields["Unit"] = unit;
        }
        // TagType is always set, so the default TagType=User filter can be evaluated against every
        // tag.
        fields["TagType"] = isSystem ? SystemBucket : "User";
        return fields;
    }

    /// <summary>
    /// The unit label the card shows: none without states, <c>[Enumeration]</c> for several states,
    /// otherwise the label of state 1, or of the single state when there is no state 1.
    /// </summary>
    private static string? ResolveUom(Tag tag)
    {
        var uom = tag.UOM;
        if (uom is null || uom.Count == 0)
        {
            return null;
        }
        if (uom.Count > 1)
        {
            return "[Enumeration]";
        }
        // A single state prefers the label under code 1. Otherwise the one label present is used;
        // for example {0:"degC"} gives "degC".
        return uom.TryGetValue(1, out var label) ? label : uom.Values.FirstOrDefault();
    }

    /// <summary>
    /// The tag's enumeration states, when it has more than one. Keys are the raw state codes the
    /// values arrive under; labels are what the card shows for them. Null for a tag without
    /// states, so it never renders as an empty enum.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ResolveStates(Tag tag)
    {
        var uom = tag.UOM;
        // Several states become an enumeration keyed by the invariant-culture code text. For
        // example {0:"Off",1:"On"} gives {"0":"Off","1":"On"}.
        if (uom is not null && uom.Count > 1)
        {
            // Codes are distinct keys in the source map, so each becomes one entry with no
            // collision.
            var states = new Dictionary<string, string>(uom.Count);
            foreach (var (state, label) in uom)
            {
                states[state.ToString(System.Globalization.CultureInfo.InvariantCulture)] = label;
            }
            return states;
        }
        // A boolean with at most one unit label still gets a two-state map. A single unit label is
        // not used as a state here.
        if (IsBoolean(tag.DataType))
        {
            return new Dictionary<string, string> { ["1"] = "true", ["0"] = "false" };
        }
        return null;
    }

    private static bool IsBoolean(string? dataType)
        => dataType == "System.Boolean" || dataType == "Boolean" || dataType == "bool";

    /// <summary>
    /// Any non-null type other than boolean or string is shown as a number. Only a missing type
    /// gets the generic tag icon.
    /// </summary>
    private static NodeIcon IconForDataType(string? dataType)
        => dataType switch
        {
            "System.Boolean" or "Boolean" or "bool" => NodeIcon.Boolean,
            "System.String" or "String" or "string" => NodeIcon.Text,
            null => NodeIcon.Tag,
            _ => NodeIcon.Numeric,
        };

    private static bool MatchesQuery(Tag tag, string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }
        return
            Contains(tag.Name, query) ||
            Contains(tag.Description, query) ||
            (tag.Fields is not null && tag.Fields.Values.Any(v => Contains(v, query))) ||
            Contains(tag.DataType, query) ||
            Contains(ResolveUom(tag), query);
    }

    internal static bool Contains(string? haystack, string needle)
        => haystack is not null && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Evaluates the request's metadata filters against a tag exactly as the Historian client
    /// enumerates it: the discovered fields, plus <c>Type</c>, <c>Unit</c>, and <c>TagType</c>
    /// (<c>User</c> or <c>System</c>). Every filter must pass; matching is ordinal-insensitive,
    /// matching the client's symbolic value comparison.
    /// </summary>
    private static bool PassesMetadataFilters(Tag tag, bool isSystem, IReadOnlyList<MetadataFilter>? filters)
    {
        if (filters is null || filters.Count == 0)
        {
            return true;
        }

        // Description is added only for filtering. It is not part of the tag's Fields shown on the
        // node.
        var fields = new Dictionary<string, string>(BuildFields(tag, ResolveUom(tag), isSystem), StringComparer.OrdinalIgnoreCase);
        if (tag.Description is not null)
        {
            fields["description"] = tag.Description;
        }

        foreach (var filter in filters)
        {
            // A filter on a key the tag lacks rejects the tag, so filtering by a field excludes
            // tags that never report it.
            if (!fields.TryGetValue(filter.Key, out var value))
            {
                return false;
            }
            var matched = filter.Operator switch
            {
                MetadataFilterOperator.Equals => string.Equals(value, filter.Value, StringComparison.OrdinalIgnoreCase),
                MetadataFilterOperator.Contains => value.Contains(filter.Value, StringComparison.OrdinalIgnoreCase),
                MetadataFilterOperator.StartsWith => value.StartsWith(filter.Value, StringComparison.OrdinalIgnoreCase),
                _ => throw new NotSupportedException($"MetadataFilterOperator '{filter.Operator}' is not supported by the Historian source."),
            };
            if (!matched)
            {
                return false;
            }
        }
        return true;
    }
}
