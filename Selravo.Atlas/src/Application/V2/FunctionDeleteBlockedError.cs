using System.Net;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// Delete refused because something refers to the function. Carries the dependent facts
/// already read, so later state cannot change the guard's answer.
/// </summary>
/// <param name="Name">The function's bare name.</param>
/// <param name="Dependents">Every dependent surface reference found at the time of the check.</param>
public sealed record FunctionDeleteBlockedError(string Name, IReadOnlyList<DependentRef> Dependents)
    : Error(
        "Function.DeleteBlocked",
        $"Function '{Name}' cannot be deleted while it is referenced. Dependents: {string.Join(", ", Dependents.Select(static d => d.Name))}.",
        ErrorType.Conflict);
