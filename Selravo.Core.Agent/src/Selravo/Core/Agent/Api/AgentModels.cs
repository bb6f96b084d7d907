namespace Selravo.Core.Agent.Api;

/// <summary>Response model for a single agent definition.</summary>
/// <param name="Id">Unique identifier.</param>
/// <param name="Name">Human-readable name.</param>
/// <param name="Description">Short description of what the agent does.</param>
/// <param name="Icon">Icon name (e.g. <c>"Search"</c>).</param>
/// <param name="Color">Hex color for the icon (e.g. <c>"#3B82F6"</c>).</param>
/// <param name="Model">Model alias, empty string if not specified.</param>
/// <param name="IsUserDefined">
/// True when the definition came from the user's agent store rather than the built-in
/// store.
/// </param>
/// <param name="DisplayOrder">
/// Display order; lower numbers are shown first. Defaults to <c>0</c>.
/// </param>
public record AgentInfoResponse(
    string Id,
    string Name,
    string Description,
    string Icon,
    string Color,
    string Model,
    bool IsUserDefined = false,
    int DisplayOrder = 0);

/// <summary>Request body for the chat endpoint.</summary>
/// <param name="ThreadId">Thread identifier.</param>
/// <param name="Message">User message to send to the agent.</param>
/// <param name="AgentId">Agent to invoke (e.g. "chat", "reports").</param>
/// <param name="Context">Optional context to inject (e.g. output directory, current settings).</param>
/// <param name="SessionId">Session from a prior interrupted turn, for resume.</param>
/// <param name="InstanceId">Workflow instance identifier for resume.</param>
/// <param name="References">
/// Optional file paths the user attached to this turn.
/// </param>
/// <param name="UiContext">
/// Where the user is in the application, so the agent can base its answer on what
/// the user is looking at.
/// </param>
public record AgentChatRequest(
    string ThreadId,
    string Message,
    string? AgentId = null,
    Dictionary<string, string>? Context = null,
    string? SessionId = null,
    string? InstanceId = null,
    List<string>? References = null,
    UiContextDto? UiContext = null);
