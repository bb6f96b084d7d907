/*
 * Immutable record of four strings describing one dependent reference, compared by value.
 */
namespace Selravo.Atlas.Presentation.API.DTOs;

public sealed record DependentRef(string Id, string Name, string Kind, string ReferenceType);
