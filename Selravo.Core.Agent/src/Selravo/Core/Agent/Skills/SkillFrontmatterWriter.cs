/*
 * Rewrites a SKILL.md file's YAML frontmatter with optional field edits and returns the complete
 * new text, or a failure result when the frontmatter is missing, unparsable or not a mapping.
 * ApplyEdit splits the file and loads the frontmatter into a YamlDotNet mapping node. It applies
 * each requested edit through the set and remove helpers, which work on that node in place. It
 * then serializes the mapping and reassembles it between --- fences with the old or new body.
 */
using System.Text;
using Selravo.Core.Agent.Parsing;
using YamlDotNet.RepresentationModel;

namespace Selravo.Core.Agent.Skills;

public static class SkillFrontmatterWriter
{
    public static SkillFrontmatterUpdateResult ApplyEdit(
        string originalContent,
        string? description = null,
        string? instructions = null,
        bool? userInvocable = null,
        bool? modelInvocable = null,
        bool? forkContext = null,
        Optional<List<string>> allowedTools = default)
    {
        var (frontmatter, body) = FrontmatterParser.Split(originalContent);
        if (frontmatter is null)
            return SkillFrontmatterUpdateResult.Failure("The skill file has no parsable YAML frontmatter.");

        YamlMappingNode map;
        try
        {
            var stream = new YamlStream();
            using (var reader = new StringReader(frontmatter))
                stream.Load(reader);

            // Empty frontmatter, or a top-level list or scalar, is rejected here, before any edit
            // runs.
            if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is not YamlMappingNode root)
                return SkillFrontmatterUpdateResult.Failure("The skill frontmatter is not a YAML mapping.");

            map = root;
        }
        catch (YamlDotNet.Core.YamlException ex)
        {
            return SkillFrontmatterUpdateResult.Failure("The skill frontmatter could not be parsed: " + ex.Message);
        }

        if (description is not null) SetScalar(map, "description", description);
        if (userInvocable.HasValue) SetBoolean(map, "user-invocable", userInvocable.Value);
        // The file stores the negation, so modelInvocable true writes disable-model-invocation:
        // false.
        if (modelInvocable.HasValue) SetBoolean(map, "disable-model-invocation", !modelInvocable.Value);
        if (forkContext.HasValue) SetForkContext(map, forkContext.Value);
        // An unset Optional leaves allowed-tools alone, a set Optional holding null removes the
        // key, and a set list replaces it.
        if (allowedTools.IsSet) SetAllowedTools(map, allowedTools.Value);

        var serializedFrontmatter = Serialize(map).TrimEnd('\r', '\n');
        // New instructions replace the whole body behind one leading newline; otherwise the body
        // from the split is kept as is, or is empty when the split found none.
        var newBody = instructions is null
            ? (body ?? "")
            : "\n" +instructions;

        var sb = new StringBuilder();
        sb.Append("---\n");
        sb.Append(serializedFrontmatter);
        sb.Append("\n---\n");
        sb.Append(newBody);

        return SkillFrontmatterUpdateResult.Success(sb.ToString());
    }

    /// <summary>
    /// Replaces the value in place when the key exists, so the key keeps its position; otherwise it
    /// appends the key at the end of the mapping.
    /// </summary>
    private static void SetScalar(YamlMappingNode map, string key, string value)
    {
        var existing = FindKey(map, key);
        var replacement = new YamlScalarNode(value);
        if (existing is not null)
            map.Children[existing] = replacement;
        else
            map.Add(new YamlScalarNode(key), replacement);
    }

    private static void SetBoolean(YamlMappingNode map, string key, bool value)
        => SetScalar(map, key, value ? "true" : "false");

    private static void SetForkContext(YamlMappingNode map, bool forkContext)
    {
        if (forkContext)
            SetScalar(map, "context", "fork");
        else
            RemoveKey(map, "context");
    }

    private static void SetAllowedTools(YamlMappingNode map, List<string>? allowedTools)
    {
        if (allowedTools is null)
        {
            RemoveKey(map, "allowed-tools");
        }
        else
        {
            // Flow style writes the list inline, e.g. [Read, Write]; an empty list yields []
            // rather than removing the key.
            var sequence = new YamlSequenceNode { Style = YamlDotNet.Core.Events.SequenceStyle.Flow };
            foreach (var tool in allowedTools)
                sequence.Add(new YamlScalarNode(tool));

            var existing = FindKey(map, "allowed-tools");
            if (existing is not null)
                map.Children[existing] = sequence;
            else
                map.Add(new YamlScalarNode("allowed-tools"), sequence);
        }
    }

    private static void RemoveKey(YamlMappingNode map, string key)
    {
        var existing = FindKey(map, key);
        if (existing is not null)
            map.Children.Remove(existing);
    }

    /// <summary>
    /// Matches only scalar keys, by exact case-sensitive string equality, and returns the first
    /// match.
    /// </summary>
    private static YamlScalarNode? FindKey(YamlMappingNode map, string key)
    {
        foreach (var k in map.Children.Keys)
        {
            if (k is YamlScalarNode scalar && scalar.Value == key)
                return scalar;
        }

        return null;
    }

    private static string Serialize(YamlMappingNode root)
    {
        var document = new YamlDocument(root);
        var stream = new YamlStream(document);
        using var writer = new StringWriter();
        stream.Save(writer, assignAnchors: false);
        return StripDocumentEndMarker(writer.ToString());
    }

    /// <summary>
    /// Example: "a: 1\n...\n" trims to "a: 1\n...", which ends with "\n...", so those four
    /// characters are cut to give "a: 1"; a lone "..." gives an empty string.
    /// </summary>
    private static string StripDocumentEndMarker(string yaml)
    {
        var trimmed = yaml.TrimEnd('\r', '\n');
        if (trimmed == "...")
            return string.Empty;
        if (trimmed.EndsWith("\n...", StringComparison.Ordinal))
            return trimmed[..^(3 + 1)].TrimEnd('\r', '\n');
        return trimmed;
    }
}
