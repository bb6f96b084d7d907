
namespace Selravo.Core.Agent.Api;

/// <summary>
/// A single message in thread history, enriched with tool call and attachment metadata.
/// </summary>
public record ThreadMessageResponse(
    string Role,
    string Text,
    DateTime? Timestamp,
    List<ToolCallDto> ToolCalls,
    List<ToolResultDto> ToolResults,
    List<AttachmentMetadataDto> Attachments,
    UiContextDto? UiContext = null);

/// <summary>
/// A tool invocation recorded in session history.
/// </summary>
public record ToolCallDto(
    string CallId,
    string Name,
    string Arguments);

/// <summary>
/// A tool result recorded in session history.
/// </summary>
public record ToolResultDto(
    string CallId,
    string Result);

/// <summary>
/// Response from creating a new session.
/// </summary>
public record CreateSessionResponse(string SessionId);

/// <summary>
/// Summary of a session returned by the list-sessions endpoint.
/// </summary>
public record AgentSessionResponse(
    string SessionId,
    DateTime CreatedAt,
    DateTime LastActivityAt,
    List<SessionInstanceResponse> Instances,
    string? Title = null);

/// <summary>
/// Compact session summary for list responses.
/// </summary>
public record AgentSessionSummaryResponse(
    string SessionId,
    string? Title,
    DateTime CreatedAt,
    DateTime LastActivityAt,
    int InstanceCount,
    List<string> AgentNames);

/// <summary>
/// Request body for renaming a session.
/// </summary>
public record RenameSessionRequest(string Title);
