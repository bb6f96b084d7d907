using System.Text.Json.Serialization;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// A session instance, as returned by the server.
/// </summary>
public record SessionInstanceResponse(
    string InstanceId,
    string AgentId,
    string Name,
    string Description,
    string Icon,
    string Color,
    string ThreadId,
    DateTime CreatedAt,
    string? ParentInstanceId = null,
    DateTime? ClosedAt = null);

/// <summary>
/// Body for marking an instance closed or reopened; the server records the time in ClosedAt.
/// </summary>
public record SetInstanceClosedRequest(bool Closed);

/// <summary>
/// Client request to create a session instance under a caller-chosen id.
/// </summary>
public record AddInstanceRequest(
    string InstanceId,
    string AgentId,
    string Name,
    string Description,
    string Icon,
    string Color,
    string ThreadId);

/// <summary>Readiness of the local agent side, for clients deciding whether the user can just start chatting.</summary>
public record AgentStatusResponse(
    bool Ready,
    string Summary,
    List<AgentSetupStepDto> Steps,
    bool DictationAvailable = false);

/// <summary>
/// One step of the readiness report; Satisfied false marks a step still to do before Ready can be
/// expected.
/// </summary>
public record AgentSetupStepDto(string Title, string Detail, bool Satisfied);

/// <summary>
/// SizeBytes is a long so uploads over 2 GB still fit.
/// </summary>
public record SessionFileResponse(string Name, string MimeType, long SizeBytes, DateTime UploadedAt);
