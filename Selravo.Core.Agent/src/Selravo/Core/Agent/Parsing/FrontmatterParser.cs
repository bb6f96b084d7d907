/*
 * Splits text into a "---"-fenced header block and the body after it, returning (null, original
 * content) whenever no complete block is found.
 */
using System;

namespace Selravo.Core.Agent.Parsing;

public static class FrontmatterParser
{
    private const string Delimiter = "---";

    public static (string? Frontmatter, string? Body) Split(string content)
    {
        var trimmed = content.TrimStart();
        if (!trimmed.StartsWith(Delimiter))
            return (null, content);

        var firstNewline = trimmed.IndexOf('\n');
        if (firstNewline < 0)
            return (null, content);

        // Any later line starting with "---" closes the block, so "----" also matches.
        var closingIndex = trimmed.IndexOf("\n---", firstNewline + 1, StringComparison.Ordinal);
        if (closingIndex < 0)
            return (null, content);

        var yamlBlock = trimmed[(firstNewline + 1)..closingIndex].Trim();
        var afterClosing = trimmed.IndexOf('\n', closingIndex + 1);
        // Example: "---\na: 1\n---\nHi" gives ("a: 1", "Hi"); with nothing after the closing line,
        // the body is null.
        string? body = afterClosing >= 0 ? trimmed[(afterClosing + 1)..] : null;

        return (yamlBlock, body);
    }
}
