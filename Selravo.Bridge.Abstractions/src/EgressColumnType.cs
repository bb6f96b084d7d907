namespace Selravo.Bridge.Abstractions;

/// <summary>The value type of a column in an egress batch.</summary>
public enum EgressColumnType
{
    /// <summary>
    /// Members carry implicit values 0 to 6, so inserting or reordering changes any persisted
    /// numeric value.
    /// </summary>
    Double,
    Long,
    String,
    Bool,
    DateTime,
    Float,
    Int,
}
