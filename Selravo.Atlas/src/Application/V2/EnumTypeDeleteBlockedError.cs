using System.Net;
using Selravo.Atlas.Presentation.API.DTOs;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// Enum type delete was blocked because something still references it.
/// </summary>
/// <remarks>
/// The dependent facts are read once inside the enum guard before this error is
/// returned. A dependent can change between that read and delivery, so the error
/// does not go to a second store reader. It carries exactly what the reader saw.
/// </remarks>
/// <param name="Name">The bare enum name the caller tried to delete.</param>
/// <param name="Dependents">Every dependent surface reference found at the time of the check.</param>
public sealed record EnumTypeDeleteBlockedError(string Name, IReadOnlyList<DependentRef> Dependents)
    : Error(
        "EnumType.DeleteBlocked",
        $"Enum type '{Name}' cannot be deleted while it is referenced. Dependents: {string.Join(", ", Dependents.Select(static d => d.Name))}. " +
        "Remove or retarget those first, or pass cascade=true to delete them too.",
        ErrorType.Conflict);
