namespace Selravo.Core.Agent.Models;

/// <summary>
/// Parsed YAML frontmatter fields from a discovered SKILL.md file.
/// </summary>
public record SkillManifest
{
    /// <summary>
    /// Unique skill identifier. Conventionally matches the directory name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// One-line description (5-200 chars) shown in the skills catalog.
    /// </summary>
    public required string Description { get; init; }

    /// <summary>
    /// Whether a user can invoke this skill directly via <c>/[name]</c>. Default: true.
    /// </summary>
    public bool UserInvocable { get; init; } = true;

    /// <summary>
    /// Whether an agent can invoke this skill automatically. Default: true.
    /// </summary>
    public bool ModelInvocable { get; init; } = true;

    /// <summary>
    /// Tool whitelist. Empty means all tools are allowed.
    /// Supports tool groups: "email", "calendar", "tasks", "workspace", "subagent", "skill".
    /// </summary>
    public List<string> AllowedTools { get; init; } = [];

    /// <summary>
    /// Whether to create an isolated child session copy when this skill is invoked.
    /// <c>false</c> (default) runs the skill in the parent session context.
    /// <c>true</c> creates a forked session to prevent the skill's context from
    /// polluting the parent.
    /// </summary>
    public bool ForkContext { get; init; } = false;

    /// <summary>
    /// Absolute path to the skill's directory on disk.
    /// </summary>
    public required string DirectoryPath { get; init; }

    /// <summary>
    /// Whether this skill was installed in the user-managed tier (<c>~/.agent-runtime/skills/</c>)
    /// or the system-managed tier (under <c>runtimeHome</c>).
    /// </summary>
    public bool IsUserDefined { get; init; }

    /// <summary>
    /// Number of reference files in the skill's <c>references/</c> directory.
    /// </summary>
    public int ReferenceFileCount { get; init; } = 0;

    /// <summary>
    /// Body text after the frontmatter delimiter.
    /// </summary>
    public string? Body { get; set; }
}
