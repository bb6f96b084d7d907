namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Describes a function or calc parameter.
/// </summary>
/// <param name="Name">Parameter name.</param>
/// <param name="Type">CDT (Concrete Data Type) URI.</param>
/// <param name="PredicateUri">FunctionParameter URI (used when editing library definitions directly).</param>
/// <param name="Required">Whether parameter is required (default: true).</param>
/// <param name="Label">Human-readable label.</param>
/// <param name="Comment">Descriptive comment.</param>
public record ParameterDefinition(
    string Name,
    string Type,
    string PredicateUri,
    bool Required = true,
    string? Label = null,
    string? Comment = null);
