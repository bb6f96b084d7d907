using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Partial update of agent metadata. Optional fields distinguish an absent
/// value from a supplied one.
/// </summary>
public record UpdateAgentRequest(
    string? Description = null,
    string? Instructions = null,
    string? Icon = null,
    string? Color = null,
    string? Model = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] Optional<List<string>> Tools = default,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] Optional<int?> MaxToolRounds = default,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] Optional<int?> DisplayOrder = default,
    string? RawText = null);
