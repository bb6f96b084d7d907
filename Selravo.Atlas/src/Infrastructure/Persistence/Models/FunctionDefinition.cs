using System.Collections.Generic;

namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Describes a function from a function ontology library.
/// </summary>
/// <param name="Uri">The function's own URI (the FunctionThing URI).</param>
/// <param name="Label">Human-readable label.</param>
/// <param name="Comment">Descriptive comment.</param>
/// <param name="Library">The library namespace this function belongs to. The same function
/// URI may appear in multiple libraries (each library is a different context), so this—rather
/// than the URI alone—is what identifies a specific catalog entry.</param>
/// <param name="Parameters">Function parameters.</param>
/// <param name="Output">Function output specification.</param>
/// <param name="Implementation">Function implementation details.</param>
/// <param name="Anchor">Pre-calculation rendering directive for CLI Anchor functions
/// (<c>atlas-fn:FunctionAnchor</c>). Null for hand-written Python/script functions.</param>
/// <param name="SourceLibrary">The library this function's definition was parsed from. Normally
/// identical to <see cref="Library"/>, but differs for imported functions: a function brought into
/// a library via <c>imports</c> is presented under the importing library's namespace, while its
/// definition record still identifies where it actually lives. Editing writes back to the record's
/// own library rather than the importing library.</param>
public record FunctionDefinition(
    string Uri,
    string Label,
    string Comment,
    string Library,
    IReadOnlyList<ParameterDefinition> Parameters,
    FunctionOutput? Output,
    FunctionImplementation Implementation,
    FunctionAnchor? Anchor = null,
    string? SourceLibrary = null)
{
    /// <summary>
    /// The function's output type (convenience property).
    /// </summary>
    public string? ReturnType => Output?.Type;

    /// <summary>
    /// Constructor for backward compatibility with ReturnType parameter.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design",
        "CA1054:URI-like parameters should not be strings",
        Justification = "FunctionDefinition is a persistence model parsed from RDF; Uri is a string identifier by design")]
    public FunctionDefinition(
        string Uri,
        string Label,
        string Comment,
        string Library,
        IReadOnlyList<ParameterDefinition> Parameters,
        string? ReturnType,
        FunctionImplementation Implementation)
        : this(Uri, Label, Comment, Library, Parameters,
               ReturnType != null ? new FunctionOutput("output", ReturnType, $"{Uri}/output/output") : null,
               Implementation, null)
    { }
}
