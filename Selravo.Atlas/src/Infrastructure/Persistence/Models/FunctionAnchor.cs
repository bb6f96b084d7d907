using System.Collections.Generic;

namespace Selravo.Atlas.Infrastructure.Persistence.Models;

/// <summary>
/// Rendering directive for a CLI Anchor function (<c>atlas-fn:FunctionAnchor</c>). It is not code:
/// it names which scalar field of the model object the function reads after the calculations have
/// run (<see cref="OutputField"/>), and which scalar field of the model object each parameter
/// carries into the runtime bag (<see cref="Inputs"/>). When absent on a function, the function is
/// treated as hand-written (Python/script) and passes through untouched.
/// </summary>
public record FunctionAnchor(
    string OutputField,
    IReadOnlyList<AnchorInput> Inputs);

/// <summary>
/// One anchor input: the runtime bag key (parameter name) and the model object's scalar field it
/// is read from (e.g. <c>cyclic.model:cycleTime</c>).
/// </summary>
public record AnchorInput(
    string ParameterName,
    string InputField);
