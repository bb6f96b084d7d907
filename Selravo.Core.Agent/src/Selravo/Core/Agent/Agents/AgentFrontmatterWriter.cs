using System.Globalization;
using System.Text;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;
using Selravo.Core.Agent.Parsing;

namespace Selravo.Core.Agent.Agents;

/// <summary>
/// Applies a partial set of frontmatter changes to an existing agent file while keeping the
/// markdown body (the agent's, anything after the closing <c>---</c>) byte-intact.
///
/// This edits only the keys the caller asks about and leaves every other key exactly as written.
/// </summary>
public static class AgentFrontmatterWriter
{
    /// <summary>
    /// Produces the new file content with the given edit applied. The body is preserved unless
    /// <paramref name="instructions"/> is given. Returns a failure if the original has no
    /// parsable frontmatter. Every parameter is optional; <c>null</c> / <see cref="Optional{T}"/>
    /// unset means "leave unchanged", and a set <c>tools</c> of <c>null</c> clears the key back
    /// to "inherit the default" rather than to an empty list.
    /// </summary>
    public static AgentFrontmatterUpdateResult ApplyEdit(
        string originalContent,
        string? description = null,
        string? instructions = null,
        string? icon = null,
        string? color = null,
        string? model = null,
        Optional<List<string>?> tools = default,
        Optional<int?> maxToolRounds = default,
        Optional<int?> displayOrder = default,
        string? name = null)
    {
        // Body stays as split, so a file without an instructions edit keeps its body byte for
        // byte.
        var (frontmatter, body) = FrontmatterParser.Split(originalContent);
        if (frontmatter == null) return AgentFrontmatterUpdateResult.Failure("The agent file has no parsable YAML frontmatter.");

        YamlMappingNode root;
        try
        {
            var stream = new YamlStream();
            using (var reader = new StringReader(frontmatter))
            {
                stream.Load(reader);

                // An empty header or one whose root is a list or scalar cannot take key edits, so
                // it fails rather than being replaced.
                if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is not YamlMappingNode mapping)
                    return AgentFrontmatterUpdateResult.Failure("The agent frontmatter is not a YAML mapping.");

                root = mapping;
            }
        }
        catch (YamlDotNet.Core.YamlException exception)
        {
            return AgentFrontmatterUpdateResult.Failure($"The agent frontmatter could not be parsed: {exception.Message}");
        }

        if (name != null) SetScalar(root, "name", name);
        if (description != null) SetScalar(root, "description", description);
        if (icon != null) SetScalar(root, "icon", icon);
        if (color != null) SetScalar(root, "color", color);
        if (model != null) SetScalar(root, "model", model);
        // Optional separates "not given" from "given as null": only the second removes the key.
        if (tools.IsSet) SetTools(root, tools.Value);
        if (maxToolRounds.IsSet) SetMaxToolRounds(root, maxToolRounds.Value);
        if (displayOrder.IsSet) SetOptionalInt(root, "displayOrder", displayOrder.Value);

        // Trailing newlines are trimmed so exactly one newline comes before the closing marker.
        var rendered = Serialize(root).TrimEnd('\r', '\n');
        // A new instructions body starts on the line after the closing marker; a kept body is used
        // as it is, and a missing one becomes empty.
        var preservedBody = instructions == null ? body ?? "" : "\n" + instructions;

        var sb = new StringBuilder();
        sb.Append("---\n");
        sb.Append(rendered);
        sb.Append("\n---\n");
        sb.Append(preservedBody);

        return AgentFrontmatterUpdateResult.Success(sb.ToString());
    }

    // Replaces an existing scalar's value, or appends a new key at the end of the mapping.
    private static void SetScalar(YamlMappingNode map, string key, string value)
    {
        var existing = FindKey(map, key);
        var node = new YamlScalarNode(value);
        // Assigning to the existing key node keeps the key's place in the mapping, so only new
        // keys move to the end.
        if (existing != null)
            map.Children[existing] = node;
        else
            map.Add(new YamlScalarNode(key), node);
    }

    // null clears the key back to "inherit the default"; a list overwrites.
    private static void SetTools(YamlMappingNode map, List<string>? tools)
    {
        if (tools == null)
        {
            RemoveKey(map, "tools");
            return;
        }

        var sequence = new YamlSequenceNode { Style = YamlDotNet.Core.Events.SequenceStyle.Block };
        foreach (var tool in tools) sequence.Add(new YamlScalarNode(tool));

        var existing = FindKey(map, "tools");
        if (existing != null)
            map.Children[existing] = sequence;
        else
            map.Add(new YamlScalarNode("tools"), sequence);
    }

    private static void SetMaxToolRounds(YamlMappingNode map, int? value) => SetOptionalInt(map, "maxToolRounds", value);

    // null clears the key back to "inherit the default"; a set value writes it as a scalar.
    private static void SetOptionalInt(YamlMappingNode map, string key, int? value)
    {
        if (value == null)
        {
            RemoveKey(map, key);
            return;
        }

        // Invariant culture keeps the number plain digits, such as 10, under any locale.
        SetScalar(map, key, value.Value.ToString(CultureInfo.InvariantCulture));
    }

    private static void RemoveKey(YamlMappingNode map, string key)
    {
        var existing = FindKey(map, key);
        if (existing != null) map.Children.Remove(existing);
    }

    private static YamlScalarNode? FindKey(YamlMappingNode map, string key)
    {
        foreach (var child in map.Children.Keys)
        {
            // Matching is exact and case-sensitive, so "Tools" is not found for "tools" and a
            // second key would be added.
            if (child is YamlScalarNode scalar && scalar.Value == key)
                return scalar;
        }
        return null;
    }

    // Wraps the edited mapping in a document and serialises it back, since YamlMappingNode has
    // no standalone ToString.
    private static string Serialize(YamlMappingNode root)
    {
        var document = new YamlDocument(root);
        var stream = new YamlStream(document);

        using var writer = new StringWriter();
        // Anchors are turned off so shared nodes are written out in full rather than as aliases.
        stream.Save(writer, assignAnchors: false);

        return StripDocumentEndMarker(writer.ToString());
    }

    // A mapping saves with a trailing "...", which would land before our closing "---" and
    // break the frontmatter terminator. Strip it; collapse to empty if it was all there was.
    private static string StripDocumentEndMarker(string yaml)
    {
        var cleaned = yaml.TrimEnd('\r', '\n');

        if (cleaned == "...")
            return string.Empty;

        // Cuts the newline and the three dots: "a: 1\n..." becomes "a: 1".
        if (cleaned.EndsWith("\n...", StringComparison.Ordinal))
            cleaned = cleaned[..^(3 + 1)].TrimEnd('\r', '\n');

        return cleaned;
    }
}

/// <summary>
/// The outcome of an agent frontmatter edit: either the new file content, or the reason it
/// could not be produced.
/// </summary>
public sealed class AgentFrontmatterUpdateResult
{
    public bool IsSuccess { get; }
    public string? Content { get; }
    public string? Error { get; }

    private AgentFrontmatterUpdateResult(bool isSuccess, string? content, string? error)
    {
        IsSuccess = isSuccess;
        Content = content;
        Error = error;
    }

    public static AgentFrontmatterUpdateResult Success(string content) => new(true, content, null);
    public static AgentFrontmatterUpdateResult Failure(string error) => new(false, null, error);
}
