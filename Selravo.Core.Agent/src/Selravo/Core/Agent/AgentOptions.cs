namespace Selravo.Core.Agent;

/// <summary>
/// Paths, model key and role used by agent services; bound as a single singleton instance.
/// </summary>
public class AgentOptions
{
    public List<string> SkillDirectories { get; set; } = [];
    public List<string> AgentDirectories { get; set; } = [];
    public string? DataDirectory { get; set; }
    /// <summary>
    /// Model key used when an agent names no model of its own.
    /// </summary>
    public string DefaultModelKey { get; set; } = "default";
    public List<string> ProtectedRoots { get; set; } = [];
    /// <summary>
    /// Optional required authority role for agent-specific built-in process tools
    /// (Script, Bash, and FileSystem). Authority runtimes can set this to make those
    /// tools visible only to principals that carry the required role.
    /// </summary>
    public string? BuiltInToolsRequiredRole { get; set; }
}
