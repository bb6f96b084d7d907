namespace Selravo.Core.Agent.Api;

/// <summary>
/// Response body describing an agent thread.
/// </summary>
public record AgentThreadResponse(
    string ThreadId,
    DateTime CreatedAt,
    DateTime LastActivityAt,
    int MessageCount);
