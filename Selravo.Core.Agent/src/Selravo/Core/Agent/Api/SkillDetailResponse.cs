namespace Selravo.Core.Agent.Api;

/// <summary>
/// Full skill definition, including the instructions and the raw SKILL.md text.
/// </summary>
public record SkillDetailResponse(
    string Id,
    string Name,
    string Description,
    bool UserInvocable,
    bool ModelInvocable,
    bool ForkContext,
    string? Instructions,
    string RawText,
    List<string>? AllowedTools,
    bool IsUserDefined,
    int ReferenceFileCount = 0
);
