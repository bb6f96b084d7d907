namespace Selravo.Core.Agent.Api;

/// <summary>
/// Request body for creating a new user-defined skill.
/// </summary>
public record CreateSkillRequest(
    string Name,
    string Description,
    string Instructions,
    bool UserInvocable = true,
    bool ModelInvocable = true,
    bool ForkContext = false
);
