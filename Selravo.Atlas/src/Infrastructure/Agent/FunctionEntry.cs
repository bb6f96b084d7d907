using System.ComponentModel;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// A named function to create in this scope. <paramref name="Name"/> is the localname;
/// the canonical form is the input-wide scope URN with <paramref name="Name"/> appended.
/// </summary>
/// <param name="OutputName">Name of the function's output field (required).</param>
/// <param name="OutputType">Output type — bare name or CURIE (required).</param>
/// <param name="ImplementationBody">C# body; use {paramName} placeholders (required).</param>
/// <param name="Parameters">Optional input parameters.</param>
/// <param name="Label">Optional human-readable label.</param>
/// <param name="Comment">Optional descriptive comment.</param>
/// <param name="Anchor">Which output field keys measurements of this row: a parameter name, "self" for
/// compute, or empty string to force single-row mode.</param>
public record FunctionEntry(
    [property: Description("The localname of the new function in this scope.")]
    string Name,
    [property: Description("Name of the function's output field (required).")]
    string OutputName,
    [property: Description("Output type — bare name or CURIE, e.g. 'double' or 'atlas:Timestamp' (required).")]
    string OutputType,
    [property: Description("""
        C# implementation body with {paramName} placeholders, e.g. "return a + b * c;" (required).
        Use 'return null;' in the body for chemistry rows whose inputs are sparse.
        """)]
    string ImplementationBody,
    [property: Description("""
        Optional input parameters. Each parameter becomes a typed URN inside this scope. Omit for
        functions with no inputs (both timestamp and value null).
        """)]
    FunctionParameterInput[]? Parameters = null,
    [property: Description("Optional human-readable label for the function.")]
    string? Label = null,
    [property: Description("Optional descriptive comment.")]
    string? Comment = null,
    [property: Description("""
        Which output field keys measurements produced by this function. Three forms:
        - a parameter name (e.g. "time"): scatter rows onto the parameter's Timestamp.
        - "self": for compute, scatter onto the function's own Timestamp output.
        - empty string "": single-row mode — create one row keyed by its Id and never key it.
        Defaults to the output field for non-compute functions, compute row Timestamp for compute
        functions, "self" for compute, empty for chemistry (single-row).
        """)]
    string? Anchor = null);

/// <summary>
/// Changes to an existing function in this scope. Only the values that are set are applied.
/// </summary>
public record FunctionUpdateEntry(
    string Name,
    string? Label = null,
    string? Comment = null,
    string? OutputName = null,
    string? OutputType = null,
    string? ImplementationBody = null,
    FunctionParameterInput[]? Parameters = null,
    string? Anchor = null);

/// <summary>
/// An input parameter of a function; <paramref name="Type"/> is a bare name or CURIE.
/// </summary>
public record FunctionParameterInput(
    string Name,
    string Type,
    bool Required = true,
    string? Label = null,
    string? Comment = null);
