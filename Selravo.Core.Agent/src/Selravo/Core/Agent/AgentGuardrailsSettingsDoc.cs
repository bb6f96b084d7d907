using System;

namespace Selravo.Core.Agent;

/// <summary>
/// Canonical settings.config documentation snippet for the Agent:Guardrails block.
/// Written at 6-space indent (the indent of the key when nested in the settings.config block),
/// does not contain the block marker comments themselves,
/// so each consumer inserts it between its literal // >>> and // <<< boundary lines.
/// </summary>
public static class AgentGuardrailsSettingsDoc
{
    /// <summary>
    /// Canonical settings.config documentation snippet for the Agent:Guardrails block,
    /// written at a 6-space indent.
    /// </summary>
    public const string Snippet =
    @"      // Agent guardrails keep Gage's Bash and file tools inside the chat session's own workspace
      // folder. Edits here apply on the agent's next tool call - no restart needed.
      ""Guardrails"": {
        // true keeps the tools inside the workspace. false turns the limit off.
        ""Enabled"": true,
        // Extra folders the tools may use beyond the session workspace, e.g. a shared imports folder.
        ""AdditionalAllowedRoots"": [
          // ""C:\\Selravo\\shared-imports""
        ]
      }";

    /// <summary>
    /// The canonical snippet indent (6 spaces) used by <see cref="Snippet"/>.
    /// </summary>
    public const int BaseIndent = 6;

    /// <summary>
    /// Returns <see cref="Snippet"/> with <paramref name="indentSpaces"/> spaces of prefix on every
    /// non-empty line, replacing the baked BaseIndent (6) indentation
    /// while preserving relative offsets. For example,
    /// <c>SnippetIndentedBy(4)</c> produces the snippet at a 4-space indent.
    /// The re-indented result uses LF line endings.
    /// </summary>
    public static string SnippetIndentedBy(int indentSpaces)
    {
        // A negative indent would reach new string(' ', n) below and throw there, so it is
        // rejected up front.
        ArgumentOutOfRangeException.ThrowIfNegative(indentSpaces);
        // Returns the constant unchanged, so its line endings are kept exactly as stored.
        if (indentSpaces == BaseIndent)
        {
            return Snippet;
        }

        // Normalize CRLF to LF first so the split boundaries are exact.
        string[] lines = Snippet
            .Replace("\r\n", "\n")
            .Split('\n');
        // Has the same length as lines, so blank lines keep their positions and the vertical
        // layout stays intact.
        string[] rebuilt = new string[lines.Length];
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].Length == 0)
            {
                // Empty lines get no indent, so no trailing whitespace is added to them.
                rebuilt[i] = lines[i];
            }
            else
            {
                // Substring(BaseIndent) assumes every non-empty line starts with at least 6
                // characters of base indent. With indent 4, "      x" becomes "    x".
                rebuilt[i] = new string(' ', indentSpaces) + lines[i].Substring(BaseIndent);
            }
        }

        // Joined with LF whatever line endings the source had.
        return string.Join('\n', rebuilt);
    }
}
