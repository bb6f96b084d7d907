/*
 * Lists three node kinds: entity, data type and enumeration.
 */
namespace Selravo.Atlas.Infrastructure.Persistence.Models;

public enum NodeKind
{
    Entity,
    DataType,
    Enum
}
