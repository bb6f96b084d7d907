/*
 * Exposes a set of read-only functions to an AI agent, each of which gathers Explorer data and
 * renders it as plain text or Markdown for the model to read. Most tools go through SendAsync,
 * which opens a new DI scope and dispatches a MediatR query that returns a Result. Browse and
 * search tools call the shared BrowsableSourceOrchestrator directly, and trend tools read from
 * VisualConfigurationProvider. A failed Result becomes an "Error: ..." string through Fail, so the
 * agent gets text back on either outcome. Helpers at the end build fixed-width tables, shorten
 * long names and print JSON.
 */
using System.Buffers;
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

using MediatR;
using Selravo.Core.Activity;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Tools;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Plugins;

using Selravo.Explorer.Application.Data;
using Selravo.Explorer.Application.Sources;
using Selravo.Explorer.Application.Trends;
using Selravo.Explorer.Providers.Orchestrators;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Infrastructure.Agent;

/// <summary>
/// Read-only Explorer tools for the agent: sources, source status, tag-node
/// browse/search and historical data query.
/// </summary>
internal sealed class ExplorerToolProvider : IToolProvider
{
    /// <summary>
    /// Creates a scope for each MediatR send, so scoped services resolved for one query are
    /// disposed when that query ends instead of living as long as this provider.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly BrowsableSourceOrchestrator _browse;
    private readonly VisualConfigurationProvider _visuals;

    public ExplorerToolProvider(IServiceScopeFactory scopeFactory, BrowsableSourceOrchestrator browse, VisualConfigurationProvider visuals)
    {
        _scopeFactory = scopeFactory;
        _browse = browse;
        _visuals = visuals;
    }

    public string Name => "ExplorerToolProvider";

    /// <summary>
    /// Builds a new array on every call. The string passed to AIFunctionFactory.Create is the tool
    /// name the agent sees, so renaming a method does not rename the tool. Parameter names and
    /// their Description attributes feed the parameter schema the model fills in, so renaming a
    /// parameter changes what the model must send.
    /// </summary>
    public IEnumerable<AITool> GetTools() => new AITool[]
    {
        // Sources
        AIFunctionFactory.Create(ListSources, "ListSources", "List all configured Explorer sources with id, name, and type."),
        AIFunctionFactory.Create(GetSource, "GetSource", "Get the full configuration projection for a specific source (id, name, type, and the type's settings)."),
        AIFunctionFactory.Create(GetSourceStatus, "GetSourceStatus", "List every source with its desired-enabled intent and its one live status (Stopped, Starting, Connecting, Running, Connection Fault, Config Fault, Suspended or Stopping), with the reason when there is one."),
        AIFunctionFactory.Create(BrowseNodes, "BrowseNodes", "Browse the top-level (root) tag nodes of a source. Pass the source id; returns folders/items under the source root."),
        AIFunctionFactory.Create(BrowseChildren, "BrowseChildren", "Browse the children of a node within a source. Pass the source id and the parent node id (from a prior browse). Returns that node's child folders/items."),
        AIFunctionFactory.Create(SearchNodes, "SearchNodes", "Search the tag nodes of a single source by free-text query. Pass the source id and query; returns matching items."),
        AIFunctionFactory.Create(SearchTags, "SearchTags", "Search tag nodes across ALL active sources at once by free-text query. Returns matches grouped per source with each source's status."),
        AIFunctionFactory.Create(QueryData, "QueryData", "Query historical time-series data for one item. Provide the source id, the item's opaque binding JSON (obtained from a browse/search node's binding field), and an ISO-8601 start and end. Returns aggregated TVQ samples."),

        // Trends
        AIFunctionFactory.Create(ListTrends, "ListTrends", "List all saved trends/visuals organised in their folder tree."),
        AIFunctionFactory.Create(GetTrend, "GetTrend", "Get the full saved configuration for a specific trend/visual by id."),
        AIFunctionFactory.Create(GetTrendSchema, "GetTrendSchema", "Get the JSON schema describing the configurable fields for a trend band-item type (e.g. line, area, state). Always read this before authoring a trend."),
        AIFunctionFactory.Create(ListTrendItemTypes, "ListTrendItemTypes", "List the available trend band-item types with their per-type display schemas."),

        // Operational state
        AIFunctionFactory.Create(GetActivity, "GetActivity", "Get the most recent source lifecycle activity events (enable/disable/reconfigure/redeploy/remove/retry), newest first."),

        // Source authoring
        AIFunctionFactory.Create(ListPlugins, "ListPlugins", "List all loaded source plugin types with display name, description, instance count, and whether TestSource can probe them. The TypeName is what AddSource and the other source-type tools take as 'type'."),
        AIFunctionFactory.Create(GetSourceTypeSchema, "GetSourceTypeSchema", "Get the JSON schema describing the configurable fields for a source type. Always read this before calling AddSource, so detailsJson is shaped correctly for that type."),
        AIFunctionFactory.Create(GetSourceTypeDefaults, "GetSourceTypeDefaults", "Get the schema-derived default field values for a source type, useful for seeding a new source's detailsJson before AddSource."),

        // Pre-delete impact
        AIFunctionFactory.Create(GetSourceReferences, "GetSourceReferences", "List the trends/visuals that reference a source, without deleting anything. Use this as a pre-delete impact check before removing a source.")
    };

    // --- Sources ---

    private async Task<string> ListSources()
    {
        // Returns the query's error text rather than an empty table when the query fails.
        var result = await SendAsync(new GetSourcesQuery());
        if (result.IsFailure) return Fail(result.Error);

        var sources = result.Value.ToList();
        if (sources.Count == 0) return "No sources configured.";

        var sb = new StringBuilder();
        // Alignment pads but never cuts, so an id longer than 22 characters pushes later columns
        // right. Names are shortened to 30 characters first, so they keep their column.
        sb.AppendLine($"{"ID",-22} {"Name",-30} Type");
        sb.AppendLine(new string('-', 64));
        foreach (var s in sources)
            sb.AppendLine($"{s.Id,-22} {Truncate(s.Name, 30),-30} {s.Type}");
        return sb.ToString();
    }

    private async Task<string> GetSource([Description("The source id (e.g. src_xxxxxx)")] string id)
    {
        // The source id is passed through unchecked. An unknown id comes back as a failed Result
        // and is reported through Fail.
        var result = await SendAsync(new GetSourceDetailsQuery(id));
        if (result.IsFailure) return Fail(result.Error);

        var s = result.Value;
        var sb = new StringBuilder();
        sb.AppendLine($"# Source: {s.Name}");
        sb.AppendLine($"- Id:   {s.Id}");
        sb.AppendLine($"- Type: {s.Type}");
        sb.AppendLine("- Settings:");
        // Settings are pretty-printed and then run through ToolOutputSecretMasker.Mask before they
        // go into the reply. A source with no details prints "(none)" instead of an empty code
        // block.
        sb.AppendLine(s.Details is { } details
            ? "```json\n" + ToolOutputSecretMasker.Mask(Pretty(details)) + "\n```"
            : "  (none)");
        return sb.ToString();
    }

    private async Task<string> GetSourceStatus()
    {
        var result = await SendAsync(new GetSourcesStatusQuery());
        if (result.IsFailure) return Fail(result.Error);

        var sources = result.Value.ToList();
        if (sources.Count == 0) return "No sources configured.";

        var sb = new StringBuilder();
        // Type is shortened to 14 characters here, unlike in ListSources, so this wider table
        // keeps its columns.
        sb.AppendLine($"{"ID",-22} {"Name",-26} {"Type",-14} {"Enabled",-9} Status");
        sb.AppendLine(new string('-', 100));

        foreach (var src in sources)
        {
            // When Reason returns null, only the overall label is printed. With the label "Config
            // Fault" and a reason r, the cell reads "Config Fault: r".
            var reason = PluginStatusMapper.Reason(src.Status);
            sb.AppendLine(
                $"{src.Id,-22} {Truncate(src.Name, 26),-26} {Truncate(src.Type, 14),-14} {src.Enabled,-9} {PluginStatusMapper.Label(src.Status.Overall)}{(reason is null ? "" : ": " + reason)}");
        }

        return sb.ToString();
    }

    private async Task<string> BrowseNodes(
        [Description("The source id whose root nodes to browse")] string sourceId)
    {
        // A null parent id asks the orchestrator for the source's root level, as the "(root)"
        // context text reflects.
        return await FormatChildren(sourceId, null);
    }

    private async Task<string> BrowseChildren(
        [Description("The source id")] string sourceId,
        [Description("The parent node id (an expand token from a prior browse result)")] string parentId)
    {
        return await FormatChildren(sourceId, parentId);
    }

    private async Task<string> FormatChildren(string sourceId, string? parentId)
    {
        // CancellationToken.None means the browse cannot be cancelled from this tool.
        var result = await _browse.GetChildrenAsync(sourceId, parentId, CancellationToken.None);
        if (result.IsFailure) return Fail(result.Error);

        // The context string names the level shown. For source "a", a null parent gives "source
        // 'a' (root)" and parent "p" gives "source 'a' under 'p'".
        return FormatNodes(result.Value.ToList(), $"source '{sourceId}'" + (parentId is null ? " (root)" : $" under '{parentId}'"));
    }

    private async Task<string> SearchNodes(
        [Description("The source id to search")] string sourceId,
        [Description("Free-text query")] string query)
    {
        // Only the query text comes from the caller; the other request values are fixed here. When
        // the returned page is marked Truncated, a hint to refine the query is appended.
        var request = new SourceSearchRequest(query, null, null, 100);
        var result = await _browse.SearchAsync(sourceId, request, CancellationToken.None);
        if (result.IsFailure) return Fail(result.Error);

        var page = result.Value;
        var formatted = FormatNodes(page.Items, $"source '{sourceId}' matching '{query}'");
        return page.Truncated ? formatted + "\n(results truncated — refine the query for more)" : formatted;
    }

    private async Task<string> SearchTags(
        [Description("Free-text query to run across all active sources")] string query)
    {
        var request = new SourceSearchRequest(query, null, null, 100);
        // SearchAllAsync returns plain groups rather than a Result, so there is no failure branch.
        // An empty list means no active browsable source was searched.
        var groups = await _browse.SearchAllAsync(request, CancellationToken.None);

        if (groups.Count == 0) return "No active browsable sources to search.";

        var sb = new StringBuilder();
        foreach (var group in groups)
        {
            sb.AppendLine($"## Source '{group.SourceId}' — {group.Status}");
            // Nodes are listed only for groups with status Ok. Other groups print just their
            // status, so one bad source does not hide the results from the others.
            sb.AppendLine(group.Status == SourceSearchStatus.Ok
                ? FormatNodes(group.Page.Items, $"'{query}'")
                : $"(no results — source {group.Status})");
            sb.AppendLine();
        }

        // TrimEnd drops the blank line appended after the last group.
        return sb.ToString().TrimEnd();
    }

    private async Task<string> QueryData(
        [Description("The source id the item belongs to")] string sourceId,
        [Description("The item's opaque binding as a JSON object (copy the 'binding' value from a browse/search node)")] string binding,
        [Description("ISO-8601 UTC start, e.g. 2026-06-18T00:00:00Z")] string start,
        [Description("ISO-8601 UTC end, e.g. 2026-06-18T01:00:00Z")] string end,
        [Description("Max number of aggregated points to return (default 512)")] int points = 512)
    {
        // AssumeUniversal reads a time with no offset as UTC, and AdjustToUniversal converts a
        // time with an offset to UTC. So "2026-06-18T02:00:00+02:00" becomes 00:00Z. A null
        // provider means current-culture parsing.
        if (!DateTime.TryParse(start, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var startUtc))
            return $"Could not parse start '{start}' — expected ISO-8601 (e.g. 2026-06-18T00:00:00Z).";
        if (!DateTime.TryParse(end, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var endUtc))
            return $"Could not parse end '{end}' — expected ISO-8601 (e.g. 2026-06-18T01:00:00Z).";

        JsonElement bindingElement;
        try
        {
            // Clone copies the root element out of the document, which is disposed at the end of
            // this block; the element is used long after that.
            using var doc = JsonDocument.Parse(binding);
            bindingElement = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            // Only JsonException is turned into a message here; other exceptions propagate to the
            // caller.
            return $"Could not parse binding JSON: {ex.Message}";
        }

        var itemReference = new ItemReference(sourceId, bindingElement);
        // The points value goes into the request as given, with no range check here.
        var req = new GetDataQueryRequest(startUtc, endUtc, new List<ItemReference> { itemReference }, points);

        var result = await SendAsync(new GetDataQuery(req));
        if (result.IsFailure) return Fail(result.Error);

        // Exactly one item reference was sent, so the first entry holds its data. A missing entry
        // and an empty series give the same "No data" reply.
        var itemData = result.Value.ItemValues.FirstOrDefault();
        if (itemData is null || itemData.Values.Count == 0)
            return $"No data for source '{sourceId}' in {startUtc:o} .. {endUtc:o}.";

        var sb = new StringBuilder();
        sb.AppendLine($"{itemData.Values.Count} sample(s) for source '{sourceId}' ({startUtc:o} .. {endUtc:o}):");
        sb.AppendLine($"{"Timestamp (UTC)",-26} {"Avg",-14} {"Min",-14} {"Max",-14} Q");
        sb.AppendLine(new string('-', 74));

        // No more than 200 rows are printed, whatever points asked for. With 512 samples, 200 rows
        // are shown, followed by "... and 312 more samples".
        foreach (var tvq in itemData.Values.Take(200))
        {
            // A string value is preferred, then the average, then the raw value. Num prints "—"
            // when all numeric values are null.
            var value = tvq.StringValue ?? Num(tvq.Average ?? tvq.Value);
            sb.AppendLine($"{tvq.Timestamp,-26:o} {value,-14} {Num(tvq.Minimum),-14} {Num(tvq.Maximum),-14} {tvq.Quality}");
        }

        if (itemData.Values.Count > 200)
            sb.AppendLine($"... and {itemData.Values.Count - 200} more samples (showing first 200).");

        return sb.ToString();
    }

    // --- Trends ---

    private string ListTrends()
    {
        // Reads saved nodes synchronously from the provider; no MediatR scope is involved.
        var nodes = _visuals.GetInformationNodes();
        if (nodes.Count == 0) return "No trends or folders saved.";

        var sb = new StringBuilder();
        // Starts at depth 0, so top-level entries have no indent.
        AppendInformationNodes(sb, nodes, 0);
        return sb.ToString();
    }

    private async Task<string> GetTrend(
        [Description("The trend/visual id (e.g. trd_xxxxxx)")] string id)
    {
        // The provider's null result is the only not-found signal this tool checks.
        var visual = await _visuals.GetVisualAsync(id, CancellationToken.None);
        if (visual is null) return $"Trend '{id}' not found.";

        var sb = new StringBuilder();
        // A null name prints "(unnamed)" and a null folder prints "(root)" in the line below.
        sb.AppendLine($"# Trend: {visual.Name ?? "(unnamed)"} ({id})");
        sb.AppendLine($"- Visual type: {visual.VisualType}");
        sb.AppendLine($"- Folder:      {visual.FolderId ?? "(root)"}");
        sb.AppendLine("- Configuration:");
        // The whole visual is serialized as its runtime type, so type-specific fields appear as
        // well.
        sb.AppendLine($"```json\n{SerializeVisual(visual)}\n```");
        return sb.ToString();
    }

    private async Task<string> GetTrendSchema(
        [Description("The trend band-item type token, e.g. line, area, state")] string type)
    {
        var result = await SendAsync(new GetTrendItemTypeSchemaQuery(type));
        if (result.IsFailure) return Fail(result.Error);
        // The schema text is embedded as returned, inside a json fence, with no parsing here.
        return $"Schema for trend item type '{type}':\n```json\n{result.Value}\n```";
    }

    private async Task<string> ListTrendItemTypes()
    {
        var result = await SendAsync(new GetTrendItemTypesQuery());
        if (result.IsFailure) return Fail(result.Error);

        var types = result.Value;
        if (types.Count == 0) return "No trend item types available.";

        var sb = new StringBuilder();
        sb.AppendLine("Available trend band-item types:");
        foreach (var type in types)
            sb.AppendLine($"- {type.Type}");
        sb.AppendLine();
        sb.AppendLine("(Call GetTrendSchema with a type token for its field schema.)");
        return sb.ToString();
    }

    // --- Operational state ---

    private async Task<string> GetActivity(
        [Description("Number of recent activity events to return (default 20).")] int count = 20)
    {
        // Zero or negative counts fall back to the default of 20. There is no upper bound here.
        if (count <= 0) count = 20;

        // This call binds to the non-generic SendAsync overload written for GetActivityQuery.
        var result = await SendAsync(new GetActivityQuery(count));
        if (result.IsFailure) return Fail(result.Error);

        var events = result.Value.ToList();
        if (events.Count == 0) return "No activity recorded.";

        var sb = new StringBuilder();
        sb.AppendLine($"{"Timestamp (UTC)",-22} {"Source",-26} {"Reason",-14} Outcome");
        sb.AppendLine(new string('-', 78));

        foreach (var e in events)
            sb.AppendLine($"{e.TimestampUtc,-22:yyyy-MM-dd HH:mm:ss} {Truncate(e.Entity.Name, 26),-26} {e.Reason,-14} {e.Outcome}");

        return sb.ToString();
    }

    private async Task<string> ListPlugins()
    {
        var result = await SendAsync(new GetPluginsQuery());
        if (result.IsFailure) return Fail(result.Error);

        var plugins = result.Value;
        if (plugins.Count == 0)
            return "No source plugins loaded. Check that plugin assemblies are present in the plugins directory.";

        var sb = new StringBuilder();
        sb.AppendLine($"{"TypeName",-36} {"Display Name",-28} {"Instances",-10} {"Test",-5} Description");
        sb.AppendLine(new string('-', 100));
        foreach (var p in plugins)
            sb.AppendLine($"{p.TypeName,-36} {p.DisplayName,-28} {p.InstanceCount,-10} {(p.SupportsTest ? "yes" : "no"),-5} {p.Description ?? "-"}");
        return sb.ToString();
    }

    private async Task<string> GetSourceTypeSchema(
        [Description("The source type token, e.g. Historian (see ListPlugins).")] string type)
    {
        var result = await SendAsync(new GetSourceTypeSchemaQuery(type));
        if (result.IsFailure) return Fail(result.Error);
        // The type token is passed as given; an unknown type comes back as a failed Result.
        return $"Schema for source type '{type}':\n```json\n{result.Value}\n```";
    }

    private async Task<string> GetSourceTypeDefaults(
        [Description("The source type token, e.g. Historian (see ListPlugins).")] string type)
    {
        var result = await SendAsync(new GetSourceTypeDefaultsQuery(type));
        if (result.IsFailure) return Fail(result.Error);
        return $"Schema-derived default values for source type '{type}':\n```json\n{result.Value}\n```";
    }

    // --- Pre-delete impact ---

    private async Task<string> GetSourceReferences(
        [Description("The source id to check for referencing trends (e.g. src_xxxxxx).")] string sourceId)
    {
        // Only ids are listed, and nothing is changed. An empty list means the source can be
        // removed without affecting saved trends.
        var referenced = await _visuals.GetReferencingVisualIdsAsync(sourceId, CancellationToken.None);

        if (referenced.Count == 0)
            return $"No trends reference source '{sourceId}'.";

        var sb = new StringBuilder();
        sb.AppendLine($"Source '{sourceId}' is referenced by {referenced.Count} trend(s):");
        foreach (var id in referenced)
            sb.AppendLine($"- {id}");
        return sb.ToString();
    }

    // --- Helpers ---

    /// <summary>
    /// Sends a MediatR request in a fresh DI scope.
    /// </summary>
    private async Task<Result<TResponse>> SendAsync<TResponse>(IRequest<Result<TResponse>> request)
    {
        // With using var in an async method, the scope is disposed only after the awaited send
        // finishes, so the handler's scoped services stay valid during the query.
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        return await mediator.Send(request);
    }

    /// <summary>
    /// The handler for GetActivityQuery returns the event list directly, not a Result. Wrapping it
    /// in Result.Success lets GetActivity use the same IsFailure check as the other tools, but this
    /// path never produces a failure.
    /// </summary>
    private async Task<Result<IReadOnlyList<ActivityEvent>>> SendAsync(GetActivityQuery request)
    {
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        var events = await mediator.Send(request);
        return Result.Success(events);
    }

    /// <summary>
    /// Uses the error message, and falls back to the key when the message is null, empty or
    /// whitespace.
    /// </summary>
    private static string Fail(Error error) =>
        "Error: " + (string.IsNullOrWhiteSpace(error.Message) ? error.Key : error.Message);

    private static string FormatNodes(IReadOnlyList<SourceNode> nodes, string context)
    {
        // The context string is reused in both messages, so an empty reply still says which level
        // or query was asked.
        if (nodes.Count == 0) return $"No nodes for {context}.";

        var sb = new StringBuilder();
        sb.AppendLine($"{nodes.Count} node(s) for {context}:");
        sb.AppendLine($"{"Id",-30} {"Kind",-8} {"Expandable",-11} {"Type",-12} Text / Binding");
        sb.AppendLine(new string('-', 90));

        foreach (var n in nodes)
        {
            // The binding is shown only for items that have one. It is printed as single-line
            // JSON, which the agent copies into QueryData's binding argument.
            var binding = n.Kind == SourceNodeKind.Item && n.Binding is { } b
                ? "  binding=" + Compact(b)
                : "";
            // A null node type prints "—". Text is shortened to 30 characters, but the binding
            // after it is never shortened.
            sb.AppendLine($"{n.Id,-30} {n.Kind,-8} {n.Children,-11} {n.Type ?? "—",-12} {Truncate(n.Text, 30)}{binding}");
        }

        return sb.ToString();
    }

    /// <summary>Indented textual rendering of information nodes, used by the list tools.</summary>
    private static void AppendInformationNodes(StringBuilder sb, IReadOnlyList<InformationNode> nodes, int indent)
    {
        // Each level of depth adds two spaces, so depth 2 is indented by four spaces.
        var pad = new string(' ', indent * 2);
        foreach (var node in nodes)
        {
            // Folders print no id. Every other type prints its id so the agent can pass it to
            // GetTrend. The comparison with "Folder" is exact and case-sensitive.
            var extra = node.Type == "Folder" ? "" : $" ({node.Id})";
            sb.AppendLine($"{pad}- [{node.Type}] {node.DisplayName}{extra}");
            // Recursion goes as deep as the folder tree, adding one indent level per step.
            if (node.Children is { Count: > 0 })
                AppendInformationNodes(sb, node.Children, indent + 1);
        }
    }

    private static string SerializeVisual(IVisual visual) =>
        JsonSerializer.Serialize(visual, visual.GetType(), new JsonSerializerOptions(JsonSerializerOptions.Web)
        {
            WriteIndented = true
        });

    private static string Pretty(JsonElement element) =>
        JsonSerializer.Serialize(element, new JsonSerializerOptions { WriteIndented = true });

    private static string Compact(JsonElement element)
    {
        // Null options mean default serializer settings, giving single-line JSON. That text is
        // returned whole so it can be copied back into QueryData.
        var inner = JsonSerializer.Serialize(element, (JsonSerializerOptions?)null);
        return inner;
    }

    /// <summary>
    /// Prints up to three decimals without trailing zeros: 3.14159 becomes "3.142", 2.0 becomes
    /// "2", and null becomes "—".
    /// </summary>
    private static string Num(double? value) => value?.ToString("0.###") ?? "—";

    /// <summary>
    /// Keeps max - 1 characters plus an ellipsis, so the result is exactly max characters long.
    /// With max 5, "abcdefg" becomes "abcd…". Null becomes an empty string.
    /// </summary>
    private static string Truncate(string? s, int max) =>
        s is null ? "" : (s.Length <= max ? s : s[..(max - 1)] + "…");
}
