namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Write contract for updating an existing function definition.
///
/// Comment, Library and Anchor are nullable. Label, <paramref name="Parameters"/>,
/// Output and Implementation are required.
///
/// Parameters is the function's full signature and replaces the complete
/// parameter list.
///
/// This coexists with AddFunctionRequest — one is the "create" contract;
/// this one is the "update" contract.
/// </summary>
/// <example>
/// <code>
/// await service.UpdateFunctionAsync(
///     "https://models.example/provenance/sensor-processing",
///     "ex/fn/copy_value",
///     new UpdateFunctionRequest(
///         Label: "Copy value (renamed)",
///         Comment: "Copies single-arg value.",
///         Library: "https://models.example/provenance/sensor-processing",
///         Parameters: new ParameterDefinition[] { /* full signature replaces existing */ },
///         Output: new FunctionOutput("valueSlot", "xsd:double", "output", null),
///         Implementation: new ExternalLibraryImplementation(
///             "esl", "sensor-processing.xq", "copy_value"),
///         Anchor: new FunctionAnchor(
///             "ex:class/PhaseOp", "ex:pred/inputData", "ex:pred/controlEffortLevel", null)),
///     cancellationToken);
/// </code>
/// </example>
/// <remarks>
/// Sibling to <see cref="UpdatePropertyRequest"/>.
/// </remarks>
public record UpdateFunctionRequest(
    string Label,
    string? Comment,
    string? Library,
    IReadOnlyList<ParameterDefinition> Parameters,
    FunctionOutput Output,
    FunctionImplementation Implementation,
    FunctionAnchor? Anchor = null
);
