/*
 * Exposes four read-only Historian tools to the agent model and turns every result into plain text
 * the model can read. Each tool follows the same path. It checks required arguments and returns an
 * "ERROR: ..." string early, unescapes URI-encoded names, and dispatches a MediatR query through
 * SendQuery. A failed Result goes to HistorianAgentToolHelpers.Fail; a successful one is formatted
 * line by line. SendQuery turns thrown exceptions into failed Results, so tools report problems as
 * strings rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Domain.Abstractions;
using Selravo.Historian.Application.Datasets;
using Selravo.Historian.Application.Tags;
using Selravo.Historian.Application.Data;
using Microsoft.Extensions.DependencyInjection;

namespace Selravo.Historian.Agent;

/// <summary>
/// Read-only Historian tools for the agent.
///
/// Each tool is a method marked with <see cref="DescriptionAttribute"/>; the method name becomes the tool name and the attribute the description (which the model
/// uses to decide when to call it). MediatR query handlers return Result&lt;T&gt;; tools dispatch via ISender, unwrap Value/Error, and IServiceScopeFactory is for
/// access to singleton-captured scoped services.
/// </summary>
internal sealed class HistorianReadToolProvider : IToolProvider
{
    // Rows shown per tag in GetDataForMultipleTags. The underlying response can be far larger.
    private const int TvqRowLimit = 100;
    /// <summary>
    /// Used only by SendQuery, which opens a new scope for each query so scoped services are
    /// resolved fresh per call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public HistorianReadToolProvider(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public string Name => "HistorianReadToolProvider";

    /// <summary>
    /// Only methods listed here become tools; AIFunctionFactory builds each tool's parameter schema
    /// from the method signature and its Description attributes, so a new tool method also needs an
    /// entry here.
    /// </summary>
    public IEnumerable<Microsoft.Extensions.AI.AITool> GetTools()
    {
        return
        [
            Microsoft.Extensions.AI.AIFunctionFactory.Create(GetAllDatasets, nameof(GetAllDatasets)),
            Microsoft.Extensions.AI.AIFunctionFactory.Create(GetDatasetByName, nameof(GetDatasetByName)),
            Microsoft.Extensions.AI.AIFunctionFactory.Create(GetTags, nameof(GetTags)),
            Microsoft.Extensions.AI.AIFunctionFactory.Create(GetDataForMultipleTags, nameof(GetDataForMultipleTags)),
        ];
    }

    [Description("List every dataset in the historian. Returns each dataset's name, purge age (days), purge size (GB), tag count, current size (GB), and data age (days). A dataset groups related time-series tags.")]
    private async Task<string> GetAllDatasets()
    {
        var result = await SendQuery(new GetDatasetsQuery());

        if (!result.IsSuccess)
        {
            return HistorianAgentToolHelpers.Fail(result.Error);
        }

        var datasets = result.Value;

        // An empty list gets its own sentence instead of a bare "0 dataset(s):" header.
        if (datasets.Count == 0)
        {
            return "No datasets exist in the historian.";
        }

        var sb = new StringBuilder();

        sb.AppendLine($"{datasets.Count} dataset(s):");

        foreach (var dataset in datasets)
        {
            sb.AppendLine(FormatDatasetLine(dataset));
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    [Description("Get one dataset by its exact name: purge age (days), purge size (GB), late-data tolerance (ms), late-data age (days), tag count, current size (GB), and data age (days). Dataset names are case-sensitive.")]
    private async Task<string> GetDatasetByName(
        [Description("The exact dataset name (case-sensitive).")] string datasetName)
    {
        // Only null or empty is rejected; a whitespace-only name passes through to the query and
        // fails there.
        if (string.IsNullOrEmpty(datasetName))
        {
            return HistorianAgentToolHelpers.InputError("'datasetName' is required. Call GetAllDatasets to list valid names.");
        }

        datasetName = Uri.UnescapeDataString(datasetName);

        var result = await SendQuery(new GetDatasetQuery(datasetName));

        if (!result.IsSuccess)
        {
            return HistorianAgentToolHelpers.Fail(result.Error);
        }

        var d = result.Value;

        var sb = new StringBuilder();

        sb.AppendLine($"Dataset '{d.Name}':");
        sb.AppendLine($"- Purge age: {d.PurgeAge} day(s)");
        sb.AppendLine($"- Purge size: {d.PurgeSize} GB");
        sb.AppendLine($"- Late-data tolerance: {d.LateDataTolerance} ms");
        sb.AppendLine($"- Late-data age: {d.LateDataAge} day(s)");
        // Count, Size and Age are nullable and print "n/a" when missing; the purge and late-data
        // settings are printed directly.
        sb.AppendLine($"- Tag count: {Show(d.Count)}");
        sb.AppendLine($"- Size: {Show(d.Size)} GB");
        // Append rather than AppendLine, so no trailing newline needs trimming.
        sb.Append($"- Data age: {Show(d.Age)} day(s)");

        return sb.ToString();
    }

    [Description("Discover the tags in a dataset, optionally filtered by name. Returns tags grouped by bucket (e.g. User, System), each with its name, data type, " +
        "description, units, display format, fields (custom metadata key/value pairs, e.g. Area or Equipment) and last known value (timestamp, display value and " +
        "quality). Pass an empty 'contains' to list every tag in the dataset.")]
    private async Task<string> GetTags(
        [Description("The dataset name (case-sensitive).")] string datasetName,
        [Description("Optional case-insensitive filter - only tags whose name contains this text. Empty string returns all tags.")] string? contains = null)
    {
        if (string.IsNullOrEmpty(datasetName))
        {
            return HistorianAgentToolHelpers.InputError("'datasetName' is required. Call GetAllDatasets to list valid names.");
        }

        // contains is passed unchanged, so null and empty both reach the query handler as given.
        var result = await SendQuery(new GetTagsQuery(Uri.UnescapeDataString(datasetName), null, contains));

        if (!result.IsSuccess)
        {
            return HistorianAgentToolHelpers.Fail(result.Error);
        }

        var groups = result.Value;

        // The total covers every bucket, including empty ones that the loop below skips, so a
        // single check decides the "No tags" reply.
        var total = groups.Sum(g => g.Value.Count);

        if (total == 0)
        {
            // The messages echo datasetName as received, before unescaping, and quote the filter
            // only when one was given.
            var filter = string.IsNullOrEmpty(contains) ? "" : " matching '" + contains + "'";

            return $"No tags{filter} in dataset '{datasetName}'.";
        }

        var sb = new StringBuilder();

        sb.AppendLine($"{total} tag(s) in dataset '{datasetName}':");

        // Buckets appear in the order the returned collection enumerates them.
        foreach (var (bucket, tags) in groups)
        {
            if (tags.Count == 0) continue;

            sb.AppendLine($"## {bucket} ({tags.Count})");

            foreach (var tag in tags)
            {
                sb.AppendLine(FormatTagLine(tag));
            }
        }

        return sb.ToString().TrimEnd();
    }

    [Description("Read historical time-series data (TVQs) for one or MANY tags in a dataset over a time range - the preferred, efficient way to pull data for " +
        "several tags at once. Returns each tag's timestamped values with quality. Convert relative or Unix times to ISO 8601 UTC before calling.")]
    private async Task<string> GetDataForMultipleTags(
        [Description("The dataset name (case-sensitive).")] string datasetName,
        [Description("A JSON array of tag names, e.g. [\"Tag1.PV\",\"Tag2.PV\"].")] string tagNamesJson,
        [Description("Optional ISO 8601 UTC start, e.g. 2024-05-21T10:00:00Z. Omit for the beginning of history.")] DateTime? startTime = null,
        [Description("Optional ISO 8601 UTC end, e.g. 2024-05-21T12:00:00Z. Omit for the present.")] DateTime? endTime = null)
    {
        if (string.IsNullOrEmpty(datasetName))
        {
            return HistorianAgentToolHelpers.InputError("'datasetName' is required. Call GetAllDatasets to list valid names.");
        }

        if (string.IsNullOrEmpty(tagNamesJson))
        {
            return HistorianAgentToolHelpers.InputError("'tagNamesJson' is required - a JSON array of tag names, e.g. [\"Tag1.PV\"]. See the historian_json_input_formats skill.");
        }

        string[]? tagNames;

        try
        {
            // JSON "null" deserializes to null and "[]" to an empty array, and both are rejected
            // below; non-array JSON such as "\"Tag1\"" throws JsonException and is reported with
            // the parser's message.
            tagNames = JsonSerializer.Deserialize<string[]>(tagNamesJson, JsonOptions);
        }
        catch (JsonException ex)
        {
            return HistorianAgentToolHelpers.InputError($"'tagNamesJson' is not valid JSON: {ex.Message}. Expected a JSON array of tag names, e.g. [\"Tag1.PV\"]. See the historian_json_input_formats skill.");
        }

        if (tagNames == null || tagNames.Length == 0)
        {
            return HistorianAgentToolHelpers.InputError("'tagNamesJson' must be a non-empty JSON array of tag names, e.g. [\"Tag1.PV\"]. See the historian_json_input_formats skill.");
        }

        // Each tag name is unescaped on its own, the same way as dataset names.
        tagNames = tagNames.Select(Uri.UnescapeDataString).ToArray();

        var query = new GetTVQsQuery(Uri.UnescapeDataString(datasetName), tagNames, startTime, endTime, null, null, null, null);

        var result = await SendQuery(query);

        if (!result.IsSuccess)
        {
            return HistorianAgentToolHelpers.Fail(result.Error);
        }

        // The header shows the dataset name as the caller sent it.
        return FormatTvqs(result.Value, datasetName);
    }

    private static string FormatDatasetLine(Selravo.Historian.Shared.Dataset d)
    {
        // Example: Size 12.34567 prints "size=12.346GB", and a null Count prints "tags=n/a".
        return $"- {d.Name}: purgeAge={d.PurgeAge}d, purgeSize={d.PurgeSize}GB, tags={Show(d.Count)}, size={Show(d.Size)}GB, age={Show(d.Age)}d";
    }

    private static string FormatTagLine(Selravo.Historian.Shared.Tag tag)
    {
        var sb = new StringBuilder();

        // A missing data type is shown as "unknown" so every line keeps the same "name (type)"
        // shape.
        sb.Append($"- {tag.Name} ({tag.DataType ?? "unknown"})");

        if (!string.IsNullOrEmpty(tag.Description))
        {
            sb.Append($": {tag.Description}");
        }

        if (tag.UOM is {Count: > 0 })
        {
            // UOM pairs keep the collection's own order.
            sb.Append($" [uom: {string.Join(", ", tag.UOM.Select(kv => $"{kv.Key}={kv.Value}"))}]");
        }

        if (!string.IsNullOrEmpty(tag.Format))
        {
            sb.Append($" [format: {tag.Format}]");
        }

        if (tag.Fields is { Count: > 0 })
        {
            // Fields are sorted by ordinal key, so the same tag always renders identically
            // whatever order its dictionary holds.
            sb.Append($" [fields: {string.Join(", ", tag.Fields.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value))}]");
        }

        if (tag.Last is { } last)
        {
            // "o" gives the round-trip ISO 8601 timestamp, matching the format the tools ask the
            // model to send.
            sb.Append($" [last: {last.Timestamp:o}  v={last.ValueString ?? "null"}  q={last.Quality}]");
        }

        return sb.ToString();
    }

    private static string FormatTvqs(Selravo.Historian.Shared.TVQsResponse response, string datasetName)
    {
        // A null Tags list is treated as empty, giving the "No data" reply.
        var tags = response.Tags ?? [];

        if (tags.Count == 0)
        {
            return "No data returned for the requested tags in dataset '" + datasetName + "'.";
        }

        var sb = new StringBuilder();

        sb.AppendLine($"Data for {tags.Count} tag(s) in dataset '{datasetName}' ({response.Start:o} .. {response.End:o}):");

        foreach (var envelope in tags)
        {
            var data = envelope.Data ?? [];

            // The point count in the heading is the full count, even when rows are cut off below.
            sb.AppendLine($"## {envelope.TagInfo.Name} - {data.Count} point(s)");

            // Example: a tag with 250 points prints 100 rows, then "... and 150 more point(s)
            // (showing first 100)."
            foreach (var p in data.Take(TvqRowLimit))
            {
                // The cast to object? lets ?? supply the string "null" when there is no value.
                sb.AppendLine($"- {p.Timestamp:o}  v={(object?)p.Value ?? "null"}  q={p.Quality}");
            }

            if (data.Count > TvqRowLimit)
            {
                sb.AppendLine($"- ... and {data.Count - TvqRowLimit} more point(s) (showing first {TvqRowLimit}).");
            }
        }

        return sb.ToString().TrimEnd();
    }

    private static string Show(double? value)
    {
        // Prints up to three decimals and drops trailing zeros: 2.5 gives "2.5", 3.0 gives "3",
        // 1.23456 gives "1.235". The decimal separator follows the current culture.
        return value?.ToString("0.###") ?? "n/a";
    }

    private static string Show(int? value)
    {
        return value?.ToString() ?? "n/a";
    }

    private async Task<Result<TValue>> SendQuery<TValue>(MediatR.IRequest<Result<TValue>> query)
    {
        try
        {
            // The await sits inside the using, so the scope is disposed only after the handler
            // finishes.
            using var scope = _scopeFactory.CreateScope();

            var sender = scope.ServiceProvider.GetRequiredService<MediatR.ISender>();

            return await sender.Send(query);
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by a handler, becomes a failure keyed
            // "Error.AgentToolDispatch". Fail has no recovery hint for that key, so the model sees
            // only "ERROR: " and the exception message.
            return Result.Failure<TValue>(new Error("Error.AgentToolDispatch", ex.Message, Core.Domain.Abstractions.ErrorType.Unexpected));
        }
    }

    /// <summary>
    /// As a static field it is initialized before its first use in GetDataForMultipleTags, even
    /// though it is declared last.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
