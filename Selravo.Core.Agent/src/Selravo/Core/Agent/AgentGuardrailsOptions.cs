namespace Selravo.Core.Agent;

/// <summary>
/// File-tool guardrail settings (<see cref="AgentGuardrailsOptions.SectionName"/>).
/// Gage's own tools (Bash, Read, Write, Edit, ...) execute here in the Agent host,
/// so the Agent must confine them itself. When enabled, every Bash
/// command and every file-tool path must resolve inside the chat session's own
/// workspace directory (plus the extra roots below).
/// </summary>
public sealed class AgentGuardrailsOptions
{
    /// <summary>Options section key under the host root (launch sections).</summary>
    public const string SectionName = "Agent:Guardrails";

    /// <summary>
    /// Defaults to true, so a missing section still confines the tools to the workspace.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Additional folders the Agent's own file tools may use beyond the per-chat-session
    /// workspace (for example a shared imports folder).
    /// </summary>
    public List<string> AdditionalAllowedRoots { get; set; } = new();

    /// <summary>
    /// Boot-fail-fast host validation: rejects <see cref="AdditionalAllowedRoots"/> containing
    /// <c>null</c> or blank entries, on which <see cref="Path.GetFullPath(string)"/> would throw
    /// mid-tool-invocation rather than at boot.
    /// </summary>
    public void Validate()
    {
        // Also rejects whitespace-only entries, not just null and empty ones. An empty list
        // passes.
        if (AdditionalAllowedRoots.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException(
                $"{SectionName}:AdditionalAllowedRoots contains a null or blank entry.",
                nameof(AdditionalAllowedRoots));
    }
}
