/*
 * Init-only agent record; Instructions defaults to empty and ModelKey to "default" when not set.
 */
namespace Selravo.Core.Agent.Models;

public record AgentDefinition
{
    public required string AgentId { get; init; }
    public required string Name { get; init; }
    public string Instructions { get; init; } = string.Empty;
    public string ModelKey { get; init; } = "default";
}
