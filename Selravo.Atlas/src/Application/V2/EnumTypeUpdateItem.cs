namespace Selravo.Atlas.Application.V2;

/// <summary>
/// One entry of a batch enumeration-type update: the enum type's Name and
/// the same Update body the single-update endpoint takes
/// (<see cref="Selravo.Atlas.Infrastructure.Persistence.Models.UpdateEnumTypeApiRequest"/>);
/// the enum-type name cannot be renamed.
/// </summary>
public record EnumTypeUpdateItem(
    string Name,
    Infrastructure.Persistence.Models.UpdateEnumTypeApiRequest Update);
