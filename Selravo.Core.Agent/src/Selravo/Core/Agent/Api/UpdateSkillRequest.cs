using System.Text.Json.Serialization;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Partial update of a skill; null fields are left unchanged, and RawText replaces the whole file.
/// </summary>
public record UpdateSkillRequest(
    string? Description = null,
    string? Instructions = null,
    bool? UserInvocable = null,
    bool? ModelInvocable = null,
    bool? ForkContext = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    Optional<List<string>> AllowedTools = default,
    string? RawText = null
);
