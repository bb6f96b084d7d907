namespace Selravo.Core.Agent.Agents;

/// <summary>
/// Maps wire function names from <c>AITool.Name</c> to stable product-facing names for
/// catalog rows. Called at catalog projection time only.
/// </summary>
internal static class ToolCatalogNaming
{
    private const string McpProviderName = "mcp";
    private const string McpWirePrefix = "mcp__";

    /// <summary>
    /// Converts <c>mcp__{server}__{tool}</c> wire names to <c>{server}:{tool}</c> for MCP tools;
    /// returns the raw name unchanged for built-in tools or unrecognised wire shapes.
    /// </summary>
    public static string ToFriendlyToolName(string providerName, string wireName)
    {
        if (!providerName.Equals(McpProviderName, StringComparison.OrdinalIgnoreCase))
            return wireName;

        // Only the prefix is compared case-insensitively; the "__" separator below is matched
        // exactly.
        if (!wireName.StartsWith(McpWirePrefix, StringComparison.OrdinalIgnoreCase))
            return wireName;

        var body = wireName[McpWirePrefix.Length..];
        // The first "__" is the split point, so "mcp__git__log__all" becomes "git:log__all"; any
        // later "__" stays in the tool part.
        var sepIndex = body.IndexOf("__", StringComparison.Ordinal);
        // Names like "mcp__solo" with no second separator are returned raw instead of being cut
        // into an empty half.
        if (sepIndex < 0) return wireName;

        var server = body[..sepIndex];
        var tool = body[(sepIndex + "__".Length)..];

        return $"{server}:{tool}";
    }
}
