/*
 * Exposes six historian mutations to the agent as callable tools: each private method is wrapped
 * by AIFunctionFactory, and its Description attributes tell the model what the tool does and what
 * arguments it takes. A tool checks its string arguments, percent-unescapes the dataset and tag
 * names, and deserializes any JSON argument case-insensitively. It then builds a MediatR command
 * and dispatches it through a fresh DI scope. The handler's Result is turned into a short text
 * reply, or into an error string from HistorianAgentToolHelpers. The tag-update tool first queries
 * the existing tag and then sends a complete replacement, and both data-write tools append a
 * warning that counts values dropped by write policy.
 */
using MediatR;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;
using System.Text.Json;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Query;
using Selravo.Historian.Application.Data;
using Selravo.Historian.Application.Datasets;
using Selravo.Historian.Application.Tags;
using Selravo.Historian.Domain.Datasets;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Agent;

/// <summary>
/// Exposes the historian's LIVE write/modify tools to the agent: mutations that change dataset
/// configuration, tags or stored values. They MUTATE data, so the framework requires the administrator
/// role and the model is additionally instructed to confirm before invoking any of them.
/// </summary>
internal sealed class HistorianWriteToolProvider : IToolProvider
{
    /// <summary>
    /// Only surfaced through RequiredRole; no role check happens inside this class, so every tool
    /// method assumes the caller was already admitted.
    /// </summary>
    private const string AdminRole = "pulse:administrator";

    /// <summary>
    /// One shared instance for every deserialization below; case-insensitive matching lets a
    /// property arrive as "N" or "n" and still bind to the same member.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Used to open a new DI scope per dispatched request, so the mediator and anything scoped it
    /// resolves live only for that one call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public HistorianWriteToolProvider(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public string Name => "HistorianWriteToolProvider";

    public string RequiredRole => AdminRole;

    /// <summary>
    /// A lazy iterator, so each enumeration builds new AIFunction wrappers; the explicit names keep
    /// each tool's public name equal to its method name.
    /// </summary>
    public IEnumerable<AITool> GetTools()
    {
        yield return AIFunctionFactory.Create(
            CreateDataset,
            name: "CreateDataset");

        yield return AIFunctionFactory.Create(
            UpdateDataset,
            name: "UpdateDataset");

        yield return AIFunctionFactory.Create(
            AddTagsToDataset,
            name: "AddTagsToDataset");

        yield return AIFunctionFactory.Create(
            UpdateTagInDataset,
            name: "UpdateTagInDataset");

        yield return AIFunctionFactory.Create(
            WriteDataToTag,
            name: "WriteDataToTag");

        yield return AIFunctionFactory.Create(
            WriteDataToMultipleTags,
            name: "WriteDataToMultipleTags");
    }

    [Description("Create a new dataset. Names are unique and may contain only letters, digits, spaces, underscores and hyphens. Confirm the change with the user before calling.")]
    private async Task<string> CreateDataset(
        [Description("The unique name for the new dataset.")] string name,
        [Description("Age of dataset data before purging, in days.")] ushort purgeAge,
        [Description("Size of the dataset before purging, in GB.")] ushort purgeSize)
    {
        // Only null or empty is rejected here; whitespace-only names, the character rules and
        // uniqueness are left to the AddDatasetCommand handler.
        if (string.IsNullOrEmpty(name))
            return HistorianAgentToolHelpers.InputError("'name' is required. Use only letters, digits, spaces, underscores (_) and hyphens (-).");

        var patch = new DatasetPatch
        {
            Name = Uri.UnescapeDataString(name),
            PurgeAge = purgeAge,
            PurgeSize = purgeSize
        };

        Result result = await SendCommand(new AddDatasetCommand(patch));
        return result.IsSuccess
            ? $"Dataset '{patch.Name}' created."
            : HistorianAgentToolHelpers.Fail(result.Error);
    }

    [Description("Update an existing dataset's purge settings. Provide the dataset name and at least one new value; unspecified settings are left unchanged. Confirm the change with the user before calling.")]
    private async Task<string> UpdateDataset(
        [Description("The name of the dataset to update (case-sensitive).")] string datasetName,
        [Description("Optional new purge age in days. Omit to leave unchanged.")] ushort? newPurgeAge = null,
        [Description("Optional new purge size in GB. Omit to leave unchanged.")] ushort? newPurgeSize = null)
    {
        if (string.IsNullOrEmpty(datasetName))
            return HistorianAgentToolHelpers.InputError("'datasetName' is required. Call GetAllDatasets to list valid names.");

        // Both settings absent means nothing to change, so no command is sent; if only one is
        // given, the other stays null in the patch.
        if (newPurgeAge is null && newPurgeSize is null)
            return HistorianAgentToolHelpers.InputError("Provide at least one of 'newPurgeAge' or 'newPurgeSize' to update.");

        // Unescaped once and used both as the lookup key and as the patch name, so the dataset
        // keeps its name.
        string unescapedDataset = Uri.UnescapeDataString(datasetName);
        var patch = new DatasetPatch
        {
            Name = unescapedDataset,
            PurgeAge = newPurgeAge,
            PurgeSize = newPurgeSize
        };

        Result result = await SendCommand(new UpdateDatasetCommand(unescapedDataset, patch));
        return result.IsSuccess
            ? $"Dataset '{unescapedDataset}' updated."
            : HistorianAgentToolHelpers.Fail(result.Error);
    }

    [Description("Add one or more new tags to a dataset in a single bulk operation. Provide a JSON array of complete Tag objects; each needs at least 'n' (name) and 't' (data type). Confirm the change with the user before calling.")]
    private async Task<string> AddTagsToDataset(
        [Description("The dataset name (case-sensitive).")] string datasetName,
        [Description("A JSON array of complete Tag objects, e.g. [{\"n\":\"Motor1.Current\",\"t\":\"System.Double\",\"d\":\"Amps\"}]. See the historian_json_input_formats skill.")] string tagsJson)
    {
        if (string.IsNullOrEmpty(datasetName))
            return HistorianAgentToolHelpers.InputError("'datasetName' is required. Call GetAllDatasets to list valid names.");

        if (string.IsNullOrEmpty(tagsJson))
            return HistorianAgentToolHelpers.InputError("'tagsJson' is required - a JSON array of complete Tag objects. See the historian_json_input_formats skill.");

        List<Tag>? tags;
        try
        {
            // A JSON null literal deserializes to null rather than throwing, which is why the null
            // check follows; only JsonException is caught here.
            tags = JsonSerializer.Deserialize<List<Tag>>(tagsJson, JsonOptions);
        }
        catch (JsonException ex)
        {
            return HistorianAgentToolHelpers.InputError($"'tagsJson' is not valid JSON: {ex.Message}. Expected a JSON array of complete Tag objects. See the historian_json_input_formats skill.");
        }

        // Both "null" and "[]" end up here, so an empty batch never reaches the handler.
        if (tags is null || tags.Count == 0)
            return HistorianAgentToolHelpers.InputError("'tagsJson' must be a non-empty JSON array of complete Tag objects. See the historian_json_input_formats skill.");

        // Every tag is checked before anything is sent, so a single entry without a name or data
        // type rejects the whole batch.
        if (tags.Any(t => string.IsNullOrEmpty(t.Name) || string.IsNullOrEmpty(t.DataType)))
            return HistorianAgentToolHelpers.InputError("Each tag needs 'n' (name) and 't' (data type). See the historian_tag_concept and historian_json_input_formats skills.");

        string unescapedDataset = Uri.UnescapeDataString(datasetName);
        // Builds a copy of each tag with only its name unescaped; description, type and other
        // fields are passed exactly as parsed.
        var unescapedTags = tags.Select(t => t with { Name = Uri.UnescapeDataString(t.Name) }).ToList();

        // All tags go out in one AddTagsCommand, so the handler sees the batch as a single
        // operation.
        Result result = await SendCommand(new AddTagsCommand(unescapedDataset, unescapedTags));
        return result.IsSuccess
            ? $"Added {unescapedTags.Count} tag(s) to dataset '{unescapedDataset}'."
            : HistorianAgentToolHelpers.Fail(result.Error);
    }

    [Description("Update the metadata of a single existing tag. Provide the dataset and tag names plus at least one new value; unspecified fields are left unchanged. UOM and Fields are JSON objects. Confirm the change with the user before calling.")]
    private async Task<string> UpdateTagInDataset(
        [Description("The dataset name (case-sensitive).")] string datasetName,
        [Description("The exact tag name to update (case-sensitive).")] string tagName,
        [Description("Optional new description. Omit to leave unchanged.")] string? newDescription = null,
        [Description("Optional new display format string, e.g. \"0.00\". Omit to leave unchanged.")] string? newFormat = null,
        [Description("Optional new UOM as a JSON object, e.g. {\"1\":\"°C\"}. Omit to leave unchanged.")] string? uomJson = null,
        [Description("Optional new Fields metadata as a JSON object, e.g. {\"Area\":\"Unit A\"}. Omit to leave unchanged.")] string? fieldsJson = null,
        [Description("Optional new data type, e.g. \"System.Double\". Omit to leave unchanged.")] string? newDataType = null)
    {
        if (string.IsNullOrEmpty(datasetName))
            return HistorianAgentToolHelpers.InputError("'datasetName' is required. Call GetAllDatasets to list valid names.");

        if (string.IsNullOrEmpty(tagName))
            return HistorianAgentToolHelpers.InputError("'tagName' is required. Call GetTags for the dataset to find the exact name.");

        // Only null counts as "omitted": newDescription "" passes this check and later sets the
        // description to an empty string.
        if (newDescription is null && newFormat is null && uomJson is null && fieldsJson is null && newDataType is null)
            return HistorianAgentToolHelpers.InputError("Provide at least one of newDescription, newFormat, uomJson, fieldsJson or newDataType to update.");

        // Keys must parse as short, so {"1":"°C"} becomes key 1, while a key like "a" or "40000"
        // raises JsonException and is reported as invalid input.
        Dictionary<short, string>? uom = null;
        if (uomJson is not null)
        {
            try
            {
                uom = JsonSerializer.Deserialize<Dictionary<short, string>>(uomJson, JsonOptions);
            }
            catch (JsonException ex)
            {
                return HistorianAgentToolHelpers.InputError($"'uomJson' is not valid JSON: {ex.Message}. Expected a JSON object like {{\"1\":\"°C\"}}. See the historian_json_input_formats skill.");
            }
        }

        Dictionary<string, string>? fields = null;
        if (fieldsJson is not null)
        {
            try
            {
                // Values must be JSON strings; {"Area":1} throws and is reported as invalid input.
                fields = JsonSerializer.Deserialize<Dictionary<string, string>>(fieldsJson, JsonOptions);
            }
            catch (JsonException ex)
            {
                return HistorianAgentToolHelpers.InputError($"'fieldsJson' is not valid JSON: {ex.Message}. Expected a JSON object like {{\"Area\":\"Unit A\"}}. See the historian_json_input_formats skill.");
            }
        }

        string unescapedDataset = Uri.UnescapeDataString(datasetName);
        string unescapedTag = Uri.UnescapeDataString(tagName);

        // Fetch the original tag - the update command takes the complete replacement Tag.
        Result<Dictionary<string, List<Tag>>> tagsResult =
            await SendQuery(new GetTagsQuery(unescapedDataset, null, unescapedTag));

        // A failed lookup returns before any command is sent, so nothing is changed.
        if (!tagsResult.IsSuccess)
            return HistorianAgentToolHelpers.Fail(tagsResult.Error);

        // The query groups tags in buckets, so they are flattened first; the cast to Tag? makes
        // FirstOrDefault yield null instead of a default struct when none match, and the ordinal
        // comparison requires an exact name match.
        Tag? existing = tagsResult.Value.SelectMany(bucket => bucket.Value).Cast<Tag?>().FirstOrDefault(t => t.Value.Name == unescapedTag);
        if (existing is null)
            return HistorianAgentToolHelpers.Fail(DatasetErrors.TagNotFound(unescapedTag));

        // Null arguments keep the old values, but UOM and Fields are replaced whole rather than
        // merged: existing Fields {"Area":"A","Line":"2"} with fieldsJson {"Area":"B"} becomes
        // just {"Area":"B"}.
        Tag updated = existing.Value with
        {
            Description = newDescription ?? existing.Value.Description,
            Format = newFormat ?? existing.Value.Format,
            UOM = uom ?? existing.Value.UOM,
            Fields = fields ?? existing.Value.Fields,
            DataType = newDataType ?? existing.Value.DataType
        };

        // The original name is the lookup key and the updated tag carries the same name, so this
        // tool cannot rename a tag.
        Result result = await SendCommand(new UpdateTagCommand(unescapedDataset, unescapedTag, updated));
        return result.IsSuccess
            ? $"Tag '{unescapedTag}' in dataset '{unescapedDataset}' updated."
            : HistorianAgentToolHelpers.Fail(result.Error);
    }

    [Description("Write (insert or update) time-series values for a SINGLE tag. Provide a non-empty JSON array of complete TVQ objects, each with 't' (ISO 8601 timestamp), 'v' (value, may be null), and 'q' (quality, e.g. 192 for Good). Confirm the change with the user before calling.")]
    private async Task<string> WriteDataToTag(
        [Description("The dataset name (case-sensitive).")] string datasetName,
        [Description("The exact tag name (case-sensitive).")] string tagName,
        [Description("A non-empty JSON array of TVQ objects, e.g. [{\"t\":\"2024-05-21T10:00:00Z\",\"v\":15.2,\"q\":192}]. See the historian_json_input_formats skill.")] string tvqsJson)
    {
        if (string.IsNullOrEmpty(datasetName))
            return HistorianAgentToolHelpers.InputError("'datasetName' is required. Call GetAllDatasets to list valid names.");

        if (string.IsNullOrEmpty(tagName))
            return HistorianAgentToolHelpers.InputError("'tagName' is required. Call GetTags for the dataset to find the exact name.");

        if (string.IsNullOrEmpty(tvqsJson))
            return HistorianAgentToolHelpers.InputError("'tvqsJson' is required - a non-empty JSON array of TVQ objects. See the historian_json_input_formats skill.");

        List<TVQ>? tvqs;
        try
        {
            tvqs = JsonSerializer.Deserialize<List<TVQ>>(tvqsJson, JsonOptions);
        }
        catch (JsonException ex)
        {
            return HistorianAgentToolHelpers.InputError($"'tvqsJson' is not valid JSON: {ex.Message}. Expected a JSON array of TVQ objects with 't', 'v', 'q'. See the historian_json_input_formats skill.");
        }

        // Rejects "null" and "[]"; the individual TVQ entries are not inspected here and go to the
        // handler as parsed.
        if (tvqs is null || tvqs.Count == 0)
            return HistorianAgentToolHelpers.InputError("'tvqsJson' must be a non-empty JSON array of TVQ objects with 't', 'v', 'q'. See the historian_json_input_formats skill.");

        var command = new AddTVQsCommand(Uri.UnescapeDataString(datasetName), Uri.UnescapeDataString(tagName), tvqs);

        // The generic overload is needed because AddTVQsCommand returns accepted and dropped
        // counts, not a bare Result.
        Result<WriteResult> result = await SendCommand<WriteResult>(command);
        // The count in the message is the number of values submitted; any drops are reported
        // separately by DescribeDrops.
        return result.IsSuccess
            ? $"Wrote {tvqs.Count} value(s) to tag '{Uri.UnescapeDataString(tagName)}' in dataset '{Uri.UnescapeDataString(datasetName)}'.{DescribeDrops(result.Value)}"
            : HistorianAgentToolHelpers.Fail(result.Error);
    }

    /// <summary>
    /// Returns an empty string when nothing was dropped, so the caller's message can append it
    /// unconditionally.
    /// </summary>
    private static string DescribeDrops(WriteResult result)
    {
        // Sums the three drop reasons, e.g. ClockSkew 2, PastPurgePoint 0, PastLateDataAge 1 gives
        // 3, and the warning then quotes each part and the accepted count.
        int dropped = result.Dropped.ClockSkew + result.Dropped.PastPurgePoint + result.Dropped.PastLateDataAge;
        return dropped == 0
            ? string.Empty
            : $" WARNING: {dropped} value(s) were dropped by write policy" +
              $" (clock skew: {result.Dropped.ClockSkew}, past purge point: {result.Dropped.PastPurgePoint}," +
              $" past late-data window: {result.Dropped.PastLateDataAge}); only {result.Accepted} were accepted.";
    }

    [Description("Efficiently write time-series values for SEVERAL tags in one dataset at once. Provide a JSON object mapping each tag name to a non-empty array of TVQ objects (each with 't', 'v', 'q'). Confirm the change with the user before calling.")]
    private async Task<string> WriteDataToMultipleTags(
        [Description("The dataset name (case-sensitive).")] string datasetName,
        [Description("A JSON object mapping tag names to arrays of TVQ objects, e.g. {\"Motor1.Current\":[{\"t\":\"2024-05-21T10:00:00Z\",\"v\":15.2,\"q\":192}]}. See the historian_json_input_formats skill.")] string dataJson)
    {
        if (string.IsNullOrEmpty(datasetName))
            return HistorianAgentToolHelpers.InputError("'datasetName' is required. Call GetAllDatasets to list valid names.");

        if (string.IsNullOrEmpty(dataJson))
            return HistorianAgentToolHelpers.InputError("'dataJson' is required - a JSON object mapping tag names to arrays of TVQ objects. See the historian_json_input_formats skill.");

        Dictionary<string, List<TVQ>>? data;
        try
        {
            data = JsonSerializer.Deserialize<Dictionary<string, List<TVQ>>>(dataJson, JsonOptions);
        }
        catch (JsonException ex)
        {
            return HistorianAgentToolHelpers.InputError($"'dataJson' is not valid JSON: {ex.Message}. Expected an object mapping tag names to arrays of TVQ objects. See the historian_json_input_formats skill.");
        }

        // Rejects "null" and "{}" before any write happens.
        if (data is null || data.Count == 0)
            return HistorianAgentToolHelpers.InputError("'dataJson' must be a non-empty JSON object mapping tag names to arrays of TVQ objects. See the historian_json_input_formats skill.");

        // Every entry is checked before the first command is sent, so one empty key or empty array
        // rejects the whole request.
        foreach (var kvp in data)
        {
            if (string.IsNullOrEmpty(kvp.Key))
                return HistorianAgentToolHelpers.InputError("A tag name in 'dataJson' is empty. Every key must be a tag name.");

            // A tag mapped to JSON null deserializes to a null list and is rejected here just like
            // [].
            if (kvp.Value is null || kvp.Value.Count == 0)
                return HistorianAgentToolHelpers.InputError($"The value array for tag '{kvp.Key}' is empty. Each tag needs a non-empty array of TVQ objects.");
        }

        string unescapedDataset = Uri.UnescapeDataString(datasetName);
        // Accumulates the per-tag write counts so that one drop summary covers all tags.
        WriteResult totals = default;

        // A command per tag, sent sequentially.
        foreach (var kvp in data)
        {
            // Each tag gets its own command; keys are unescaped one by one, so "A%20B" and "A B"
            // both target tag "A B" and are written as two separate commands.
            var command = new AddTVQsCommand(unescapedDataset, Uri.UnescapeDataString(kvp.Key), kvp.Value);
            Result<WriteResult> result = await SendCommand<WriteResult>(command);

            // Stops at the first failure; commands already sent for earlier tags are not undone,
            // and the returned error does not mention them.
            if (!result.IsSuccess)
                return HistorianAgentToolHelpers.Fail(result.Error);

            // Adds each counter field by field into a new value, because the record is updated
            // with a with expression rather than mutated in place.
            totals = totals with
            {
                Accepted = totals.Accepted + result.Value.Accepted,
                Dropped = new WriteDrops
                {
                    ClockSkew = totals.Dropped.ClockSkew + result.Value.Dropped.ClockSkew,
                    PastPurgePoint = totals.Dropped.PastPurgePoint + result.Value.Dropped.PastPurgePoint,
                    PastLateDataAge = totals.Dropped.PastLateDataAge + result.Value.Dropped.PastLateDataAge
                }
            };
        }

        // Reports the number of tags, not values; the drop summary covers every tag written.
        return $"Wrote values for {data.Count} tag(s) to dataset '{unescapedDataset}'.{DescribeDrops(totals)}";
    }

    /// <summary>
    /// Opens a scope per request and awaits inside the using, so the scope is disposed only after
    /// the handler finishes; any exception, from resolving ISender or from the handler, becomes a
    /// failed Result coded "Error.AgentToolDispatch" with ErrorType.Conflict, so the tool returns
    /// text instead of throwing.
    /// </summary>
    private async Task<Result<TValue>> SendQuery<TValue>(IRequest<Result<TValue>> query)
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ISender mediator = scope.ServiceProvider.GetRequiredService<ISender>();
            return await mediator.Send(query);
        }
        catch (Exception ex)
        {
            return Result.Failure<TValue>(new Error("Error.AgentToolDispatch", ex.Message, ErrorType.Conflict));
        }
    }

    /// <summary>
    /// Same dispatch and exception handling as SendQuery, used for commands that return a value
    /// such as WriteResult.
    /// </summary>
    private async Task<Result<TValue>> SendCommand<TValue>(IRequest<Result<TValue>> command)
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ISender mediator = scope.ServiceProvider.GetRequiredService<ISender>();
            return await mediator.Send(command);
        }
        catch (Exception ex)
        {
            return Result.Failure<TValue>(new Error("Error.AgentToolDispatch", ex.Message, ErrorType.Conflict));
        }
    }

    /// <summary>
    /// Overload for commands whose handlers return a plain Result, such as dataset creation and tag
    /// updates; exceptions are turned into the same dispatch error.
    /// </summary>
    private async Task<Result> SendCommand(IRequest<Result> command)
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ISender mediator = scope.ServiceProvider.GetRequiredService<ISender>();
            return await mediator.Send(command);
        }
        catch (Exception ex)
        {
            return Result.Failure(new Error("Error.AgentToolDispatch", ex.Message, ErrorType.Conflict));
        }
    }
}
