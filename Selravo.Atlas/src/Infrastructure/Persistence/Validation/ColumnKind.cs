namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// DataType kind declared on an instance-map Column DataTypePin.
/// </summary>
public enum ColumnKind
{
    /// <summary>
    /// Declared value type of a column; each member is a distinct numeric width or type.
    /// </summary>
    Double,
    Long,
    String,
    Bool,
    DateTime,
    Float,
    Int
}
