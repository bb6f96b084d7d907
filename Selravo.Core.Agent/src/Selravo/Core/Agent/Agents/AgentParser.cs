/*
 * Reads agent markdown files by splitting the YAML frontmatter from the body with
 * FrontmatterParser, deserializing the frontmatter into AgentYaml (unknown keys are ignored) and
 * filling defaults for any missing fields. ParseMetadata and ParseMetadataFromContent return a
 * manifest whose Body is null. ParseFull builds on ParseMetadata and then attaches the trimmed
 * body. A missing file or absent frontmatter yields null, while a malformed mcpServers entry
 * throws InvalidOperationException, so callers must expect both outcomes.
 */
using System.IO;
using System.Collections.Generic;
using YamlDotNet.Serialization;
using Selravo.Core.Agent.Models;
using Selravo.Core.Agent.Parsing;

namespace Selravo.Core.Agent.Agents;

/// <summary>
/// Parses agent definition markdown files (YAML frontmatter + markdown body).
/// </summary>
public static class AgentParser
{
    /// <summary>
    /// Returns null rather than throwing when the path does not exist.
    /// </summary>
    public static AgentManifest? ParseMetadata(string filePath)
    {
        if (!File.Exists(filePath)) return null;
        return ParseMetadataFromContent(File.ReadAllText(filePath), filePath);
    }

    /// <summary>
    /// The filePath is never read here; it only feeds the name fallback and the stored FilePath,
    /// which lets callers parse unsaved text.
    /// </summary>
    public static AgentManifest? ParseMetadataFromContent(string content, string filePath)
    {
        var (frontmatter, _) = FrontmatterParser.Split(content);
        if (frontmatter == null) return null;

        var yaml = ParseYaml(frontmatter);

        // Without a name key the file name is used, e.g. "/agents/writer.md" gives Name "writer",
        // and then Description "writer" as well.
        var name = yaml.Name ?? Path.GetFileNameWithoutExtension(filePath);

        // Tools and MaxToolRounds stay null when absent, unlike the defaulted fields, so later
        // code can tell "not set" from an explicit value.
        return new AgentManifest
        {
            Name = name,
            Description = yaml.Description ?? name,
            Model = yaml.Model ?? "default",
            Icon = yaml.Icon ?? "bot",
            Color = yaml.Color ?? "#31AEE4",
            DisplayOrder = yaml.DisplayOrder ?? 0,
            Tools = yaml.Tools,
            MaxToolRounds = yaml.MaxToolRounds,
            McpServers = ParseMcpServers(yaml.McpServers, name),
            FilePath = filePath,
            Body = null
        };
    }

    private static IReadOnlyList<McpServerConfig> ParseMcpServers(List<McpServerYaml>? entries, string agentName)
    {
        // Both a missing key and an empty list give an empty list, never null.
        if (entries == null || entries.Count == 0)
            return [];

        var configs = new List<McpServerConfig>(entries.Count);
        foreach (var entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry.Name))
                throw new InvalidOperationException($"Agent '{agentName}' declares an mcpServers entry with no name.");
            if (string.IsNullOrWhiteSpace(entry.Transport))
                throw new InvalidOperationException($"Agent '{agentName}' mcpServers entry '{entry.Name}' is missing 'transport'.");

            // Normalising lets "HTTP " match the case label and stores the lowercase form in the
            // config.
            var transport = entry.Transport.Trim().ToLowerInvariant();
            switch (transport)
            {
                case "http":
                    if (string.IsNullOrWhiteSpace(entry.Endpoint))
                        throw new InvalidOperationException($"Agent '{agentName}' mcpServers entry '{entry.Name}' uses transport 'http' but has no 'endpoint'.");
                    break;
                case "stdio":
                    if (string.IsNullOrWhiteSpace(entry.Command))
                        throw new InvalidOperationException($"Agent '{agentName}' mcpServers entry '{entry.Name}' uses transport 'stdio' but has no 'command'.");
                    break;
                default:
                    // Any transport other than http or stdio fails the whole manifest, not just
                    // this entry.
                    throw new InvalidOperationException($"Agent '{agentName}' mcpServers entry '{entry.Name}' has unknown transport '{entry.Transport}'. Expected 'http' or 'stdio'.");
            }

            // A scheme with no handler is rejected here so a typo fails at load instead of
            // looking like an opaque 401.
            var auth = NormalizeAuth(entry.Auth, transport, agentName, entry.Name);

            configs.Add(new McpServerConfig(
                entry.Name,
                transport,
                entry.Endpoint,
                entry.Command,
                entry.Args,
                entry.Env,
                entry.ToolTimeoutSeconds,
                auth));
        }
        return configs;
    }

    // Only one scheme is accepted; anything else would silently send anonymously.
    private static string? NormalizeAuth(string? auth, string transport, string agentName, string serverName)
    {
        // Blank or absent auth means anonymous and is stored as null.
        if (string.IsNullOrWhiteSpace(auth))
            return null;

        var normalized = auth.Trim().ToLowerInvariant();
        // The comparison runs on the trimmed lowercase value, so "Pulse" is accepted.
        if (normalized != "pulse")
        {
            throw new InvalidOperationException(
                $"Agent '{agentName}' mcpServers entry '{serverName}' has unknown auth scheme " +
                $"'{auth}'. Expected 'pulse' (or omit 'auth' for anonymous).");
        }

        // Auth is only meaningful for the remote transport - a stdio server has no bearer to send.
        if (transport != "http")
        {
            throw new InvalidOperationException(
                $"Agent '{agentName}' mcpServers entry '{serverName}' sets auth '{auth}' but uses " +
                $"transport '{transport}'. Outbound auth is only supported for transport 'http'.");
        }

        // The lowercase form is stored, so later code only has to compare against "pulse".
        return normalized;
    }

    /// <summary>
    /// The body comes from a second read of the file after ParseMetadata; a file with no
    /// frontmatter returns null before that read.
    /// </summary>
    public static AgentManifest? ParseFull(string filePath)
    {
        var meta = ParseMetadata(filePath);
        if (meta == null) return null;

        var (_, body) = FrontmatterParser.Split(File.ReadAllText(filePath));
        // Trimming drops the blank lines around the body; a null body stays null.
        meta.Body = body?.Trim();
        return meta;
    }

    private static AgentYaml ParseYaml(string yaml)
    {
        var deserializer = new DeserializerBuilder()
            .IgnoreUnmatchedProperties()
            .Build();

        // When the deserializer yields null, an empty AgentYaml is used so that every default
        // above still applies.
        return deserializer.Deserialize<AgentYaml>(yaml) ?? new();
    }

    internal class AgentYaml
    {
        [YamlMember(Alias = "name")] public string? Name { get; set; }
        [YamlMember(Alias = "description")] public string? Description { get; set; }
        [YamlMember(Alias = "model")] public string? Model { get; set; }
        [YamlMember(Alias = "icon")] public string? Icon { get; set; }
        [YamlMember(Alias = "color")] public string? Color { get; set; }
        [YamlMember(Alias = "displayOrder")] public int? DisplayOrder { get; set; }
        [YamlMember(Alias = "tools")] public List<string>? Tools { get; set; }
        [YamlMember(Alias = "maxToolRounds")] public int? MaxToolRounds { get; set; }
        [YamlMember(Alias = "mcpServers")] public List<McpServerYaml>? McpServers { get; set; }
    }

    // The YAML shape of one mcpServers entry, validated and mapped to McpServerConfig.
    internal class McpServerYaml
    {
        [YamlMember(Alias = "name")] public string? Name { get; set; }
        [YamlMember(Alias = "transport")] public string? Transport { get; set; }
        [YamlMember(Alias = "endpoint")] public string? Endpoint { get; set; }
        [YamlMember(Alias = "command")] public string? Command { get; set; }
        [YamlMember(Alias = "args")] public List<string>? Args { get; set; }
        [YamlMember(Alias = "env")] public Dictionary<string, string>? Env { get; set; }
        /// <summary>
        /// A double allows fractional timeouts such as 2.5 seconds.
        /// </summary>
        [YamlMember(Alias = "toolTimeoutSeconds")] public double? ToolTimeoutSeconds { get; set; }
        [YamlMember(Alias = "auth")] public string? Auth { get; set; }
    }
}
