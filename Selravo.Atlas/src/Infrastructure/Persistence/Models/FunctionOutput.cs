namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Describes a function output.
/// </summary>
/// <param name="Name">Output name.</param>
/// <param name="Type">CDT (Concrete Data Type) URI.</param>
/// <param name="PredicateUri">FunctionOutput URI (used when editing library definitions directly).</param>
/// <param name="Label">Human-readable label.</param>
public record FunctionOutput(
    string Name,
    string Type,
    string PredicateUri,
    string? Label = null);
