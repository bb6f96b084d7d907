/*
 * Reads a skill directory's SKILL.md into a SkillManifest. The frontmatter is deserialized into
 * SkillYaml and mapped onto the manifest, and only ParseFull reads the body. ParseMetadata also
 * counts the other files in the directory tree. ParseMetadataFromContent does the mapping alone,
 * for callers that already hold the text.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Selravo.Core.Agent.Models;
using Selravo.Core.Agent.Parsing;

namespace Selravo.Core.Agent.Skills;

public static class SkillParser
{
    /// <summary>Parse only manifest metadata (fast, for startup indexing).</summary>
    public static SkillManifest? ParseMetadata(string skillDirectoryPath)
    {
        var skillFilePath = Path.Combine(skillDirectoryPath, "SKILL.md");
        if (!File.Exists(skillFilePath))
            return null;

        var content = File.ReadAllText(skillFilePath);
        var manifest = ParseMetadataFromContent(content, skillDirectoryPath);
        if (manifest is null)
            return null;

        return manifest with { ReferenceFileCount = CountReferenceFiles(skillDirectoryPath) };
    }

    private static int CountReferenceFiles(string skillDirectoryPath)
    {
        // Counts every file under the directory, subfolders included, except any file named
        // SKILL.md in any letter case; e.g. SKILL.md plus refs/a.md and refs/b.md gives 2.
        return Directory.GetFiles(skillDirectoryPath, "*", SearchOption.AllDirectories)
            .Where(f => !string.Equals(Path.GetFileName(f), "SKILL.md", StringComparison.OrdinalIgnoreCase))
            .Count();
    }

    /// <summary>Parse manifest metadata from already-split content (avoids redundant file read at startup).</summary>
    public static SkillManifest? ParseMetadataFromContent(string content, string skillDirectoryPath)
    {
        var (frontmatter, _) = SplitFrontmatter(content);
        if (frontmatter is null)
            return null;

        var meta = ParseYaml(frontmatter);
        // The skill name comes from the directory name, not from the frontmatter, and also stands
        // in for a missing description.
        var skillName = Path.GetFileName(skillDirectoryPath);

        // A context value counts as fork in any letter case; any other value, or none, leaves
        // ForkContext false.
        return new SkillManifest
        {
            Name = skillName,
            Description = meta.Description ?? skillName,
            UserInvocable = meta.UserInvocable,
            ModelInvocable = !meta.DisableModelInvocation,
            AllowedTools = meta.AllowedTools,
            ForkContext = string.Equals(meta.Context, "fork", StringComparison.OrdinalIgnoreCase),
            DirectoryPath = skillDirectoryPath,
            Body = null // Not loaded at startup
        };
    }

    /// <summary>Parse full manifest with body content (called lazily via load_skill).</summary>
    public static SkillManifest? ParseFull(string skillDirectoryPath)
    {
        // Goes through ParseMetadata first so the full manifest carries the same fields and file
        // count, then reads SKILL.md a second time for the body.
        var manifest = ParseMetadata(skillDirectoryPath);
        if (manifest is null)
            return null;

        var skillFilePath = Path.Combine(skillDirectoryPath, "SKILL.md");
        var content = File.ReadAllText(skillFilePath);
        var (_, body) = SplitFrontmatter(content);

        // Whitespace around the body is trimmed; a file with no body leaves Body null.
        manifest.Body = body?.Trim();
        return manifest;
    }

    /// <summary>Split YAML frontmatter from markdown body.</summary>
    internal static (string? Frontmatter, string? Body) SplitFrontmatter(string content)
        => FrontmatterParser.Split(content);

    private static SkillYaml ParseYaml(string yaml)
    {
        var deserializer = new DeserializerBuilder()
            .IgnoreUnmatchedProperties()
            .Build();

        // Frontmatter that deserializes to nothing yields a SkillYaml with defaults, so
        // user-invocable stays true.
        return deserializer.Deserialize<SkillYaml>(yaml) ?? new SkillYaml();
    }

    internal class SkillYaml
    {
        [YamlMember(Alias = "description")]
        public string? Description { get; set; }

        [YamlMember(Alias = "user-invocable")]
        public bool UserInvocable { get; set; } = true;

        [YamlMember(Alias = "disable-model-invocation")]
        public bool DisableModelInvocation { get; set; }

        [YamlMember(Alias = "allowed-tools")]
        public List<string>? AllowedTools { get; set; }

        [YamlMember(Alias = "context")]
        public string? Context { get; set; }
    }
}
