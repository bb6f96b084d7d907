namespace Selravo.Atlas.Application.V2;

/// <summary>
/// One entry of a batch entity-type update: the Entity Type's Name and
/// the same Update body the single-update endpoint takes
/// (<see cref="Selravo.Atlas.Infrastructure.Persistence.Models.UpdateNodeApiRequest"/>).
/// An omitted property list leaves the current attachment set untouched.
/// </summary>
public record EntityTypeUpdateItem(
    string Name,
    Infrastructure.Persistence.Models.UpdateNodeApiRequest Update);
