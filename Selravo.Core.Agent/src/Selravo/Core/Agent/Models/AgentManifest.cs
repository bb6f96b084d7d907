using System.Collections.Generic;

namespace Selravo.Core.Agent.Models;

/// <summary>
/// Metadata from an agent definition file's frontmatter. Body holds the text after it and is
/// settable after construction.
/// </summary>
public record AgentManifest
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public string Model { get; init; } = "default";
    public string Icon { get; init; } = "bot";
    public string Color { get; init; } = "#31AEE4";
    public int DisplayOrder { get; init; }
    public List<string> Tools { get; init; } = [];

    /// <summary>Default ceiling on model→tool round trips per turn, used when <see cref="MaxToolRounds"/> is unset or ≤0.</summary>
    public const int DefaultMaxToolRounds = 40;

    /// <summary>Per-agent ceiling on model→tool round trips per turn. Optional; null/≤0 ⇒ runtime default (<see cref="DefaultMaxToolRounds"/>).</summary>
    public int? MaxToolRounds { get; init; }

    /// <summary>Effective ceiling = <see cref="MaxToolRounds"/> when set and &gt;0, else <see cref="DefaultMaxToolRounds"/>.</summary>
    public int EffectiveMaxToolRounds => MaxToolRounds is > 0 ? MaxToolRounds.Value : DefaultMaxToolRounds;

    /// <summary>Per-agent MCP servers.</summary>
    public IReadOnlyList<McpServerConfig> McpServers { get; init; } = System.Array.Empty<McpServerConfig>();

    public required string FilePath { get; init; }
    public bool IsUserDefined { get; init; }
    public string? Body { get; set; }

    /// <summary>
    /// A null Body becomes empty instructions. The agent id equals Name, so names must be unique
    /// for ids to be unique.
    /// </summary>
    public AgentDefinition ToAgentDefinition() => new()
    {
        AgentId = Name,
        Name = Name,
        Instructions = Body ?? string.Empty,
        ModelKey = Model,
    };
}
