using Selravo.Core.Agent;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Request body for creating a new user-defined agent.
/// </summary>
public record CreateAgentRequest(
    string Name,
    string Description,
    string Instructions,
    string Model = "default",
    string Icon = "bot",
    string Color = "#31AEE4",
    List<string>? Tools = null,
    int? MaxToolRounds = null,
    int? DisplayOrder = null);
