using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// A property still types the deontic argument slots of a scheme with more
/// than one argument. 409: delete those argument slots (remove the scheme), or
/// remove this scheme — a multi-arity scheme keeps its other arguments.
/// </summary>
public sealed record PropertyDeleteBlockedError(
    string Name,
    IReadOnlyList<DependentRef> Dependents)
    : Error(
        "Property.InUse",
        Dependents.Count == 1
            ? $"Cannot remove property '{Name}' — deontic scheme '{Dependents[0].Name}' uses it as an argument on a multi-arity scheme"
            : $"Cannot remove property '{Name}' — deontic schemes use it as an argument on multi-arity schemes: {string.Join(", ", Dependents.Select(d => d.Name))}",
        ErrorType.Conflict);
