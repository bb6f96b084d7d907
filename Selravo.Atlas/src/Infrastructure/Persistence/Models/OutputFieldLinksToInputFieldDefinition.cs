namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Describes a specific links-to / links-to-input edge between an output field and an input field on a function.
/// </summary>
/// <param name="FunctionUri">The function the edge belongs to.</param>
/// <param name="OutputFieldPath">The qualified output field path.</param>
/// <param name="ParameterName">The parameter name on the function.</param>
/// <param name="InputFieldPath">The qualified input field path.</param>
/// <param name="ContributesToNormalizationAnchor">True if the edge contributes to the
/// normalization anchor of the function.</param>
public sealed record OutputFieldLinksToInputFieldDefinition(
    string FunctionUri,
    string OutputFieldPath,
    string ParameterName,
    string InputFieldPath,
    bool ContributesToNormalizationAnchor);
