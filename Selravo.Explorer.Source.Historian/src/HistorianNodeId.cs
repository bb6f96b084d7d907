namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Builds and reads source tree node IDs: <c>{dataset}</c> for a dataset node, <c>{dataset}/{tag}</c> for a
/// tag node.
/// </summary>
public static class HistorianNodeId
{
    /// <summary>Node ID for a dataset node.</summary>
    public static string Make(string dataset) => dataset;

    /// <summary>Node ID for a tag node, scoped by dataset: <c>{dataset}/{tag}</c>.</summary>
    public static string Make(string dataset, string tag) => $"{dataset}/{tag}";

    /// <summary>
    /// Splits a node ID back into its parts: dataset is always present, tag is
    /// <see langword="null"/> for a dataset node.
    /// </summary>
    public static bool TryParse(string id, out string dataset, out string? tag)
    {
        var slash = id.IndexOf('/');
        if (slash < 0)
        {
            dataset = id;
            tag = null;
            return true;
        }

        dataset = id[..slash];
        tag = id[(slash + 1)..];
        return true;
    }
}
