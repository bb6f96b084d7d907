/*
 * Request body with a required NewName and optional agent settings; Optional properties left at
 * their default are omitted when written to JSON.
 */
using System.Text.Json.Serialization;

namespace Selravo.Core.Agent.Api;

/// <summary>
/// Only NewName must be supplied; the string settings default to null.
/// </summary>
public record DuplicateAgentRequest(
    string NewName,
    string? Description = null,
    string? Instructions = null,
    string? Icon = null,
    string? Color = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] Optional<List<string>> Tools = default,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] Optional<int?> MaxToolRounds = default,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] Optional<int?> DisplayOrder = default);
