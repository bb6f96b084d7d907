using Selravo.Core.Domain.Abstractions;

namespace Selravo.Historian.Agent;

/// <summary>
/// Cross-cutting helpers that turn Historian domain results into the plain strings the agent model reads.
/// </summary>
internal static class HistorianAgentToolHelpers
{
    /// <summary>
    /// Builds the single failure string the model sees: "ERROR: " prefix, the message, then any
    /// recovery hint appended with no separator, since each hint starts with its own space.
    /// </summary>
    public static string Fail(Error error)
    {
        return "ERROR: " + Message(error) + Recovery(error);
    }

    /// <summary>
    /// Formats agent-side input-validation failures: tools validate arguments before dispatching to a domain query, and their error strings read the same as
    /// domain failures (have the same "ERROR: ..." shape).
    /// </summary>
    public static string InputError(string message)
    {
        return "ERROR: " + message;
    }

    private static string Message(Error error)
    {
        // Whitespace-only messages count as missing, so the output falls back to the key.
        if (!string.IsNullOrWhiteSpace(error.Message))
        {
            return error.Message!;
        }

        return error.Key;
    }

    private static string Recovery(Error error)
    {
        // Matches the exact key string; any key not listed here, including
        // "Error.AgentToolDispatch", gets no recovery text.
        return error.Key switch
        {
            "Error.DatasetNotFound" => " Recovery: call GetAllDatasets to list valid dataset names, then retry with an exact name (dataset names are case-sensitive).",
            "Error.DatasetAlreadyExists" => " Recovery: a dataset with that name already exists - call GetAllDatasets to confirm, then either use the existing dataset or choose a different, unique name.",
            "Error.DatasetInvalidName" => " Recovery: use only letters, digits, spaces, underscores (_) and hyphens (-); avoid other special characters and leading/trailing spaces.",
            "Error.TagNotFound" => " Recovery: call GetTags for the dataset (pass an empty 'contains' to list every tag) to find the exact tag name (tag names are case-sensitive), then retry. If the tag does not exist yet, add it with AddTagsToDataset.",
            "Error.TimeRangeNotValid" => " Recovery: provide ISO 8601 UTC times (e.g. \"2024-05-21T10:00:00Z\") with startTime before endTime. See the historian_bulk_data_retrieval_strategy skill for details.",
            _ => string.Empty
        };
    }
}
