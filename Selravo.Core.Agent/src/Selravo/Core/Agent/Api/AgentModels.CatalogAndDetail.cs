/*
 * Immutable records for API responses: a catalog of selectable models with a default, and one
 * agent's full detail.
 */
using Selravo.Core.Agent;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Nothing in this record checks that Default matches a Handle in Models.
/// </summary>
public record AgentModelCatalogResponse(bool Managed, List<AgentModelOptionResponse> Models, string Default);

public record AgentModelOptionResponse(string Handle, string DisplayName);

/// <summary>
/// Response for a single agent detail.
/// </summary>
public record AgentDetailResponse(
    string Id,
    string Name,
    string? Description,
    string? Icon,
    string? Color,
    string? Model,
    string Instructions,
    string RawText,
    List<string>? Tools,
    int? MaxToolRounds,
    bool IsUserDefined,
    int DisplayOrder = 0);
