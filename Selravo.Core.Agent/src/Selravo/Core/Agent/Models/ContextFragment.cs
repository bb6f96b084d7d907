/*
 * Named content fragment with an integer priority defaulting to zero.
 */
namespace Selravo.Core.Agent.Models;

public record ContextFragment(string Name, string Content, int Priority = 0);
