using System.Text.Json.Serialization;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Lean skill summary (id/name/description/modes/isUserDefined + a reference
/// file count) without the skill body or reference file content.
/// </summary>
public record SkillInfoResponse(
    string Id,
    string Name,
    string Description,
    bool UserInvocable,
    bool ModelInvocable,
    bool ForkContext,
    bool IsUserDefined = false,
    int ReferenceFileCount = 0);
