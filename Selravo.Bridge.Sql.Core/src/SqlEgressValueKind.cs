namespace Selravo.Bridge.Sql.Core;

/// <summary>
/// Boundary type of a procedure argument bound from one Atlas egress row (ADR-0160 §4.1).
/// </summary>
public enum SqlEgressValueKind
{
    /// <summary>The Atlas instance URI.</summary>
    InstanceUri = 0,

    /// <summary>The row's timestamp axis (<see cref="System.DateTimeOffset"/>).</summary>
    Timestamp = 1,

    /// <summary>A floating-point value column.</summary>
    Double = 2,

    /// <summary>An integral value column.</summary>
    Long = 3,

    /// <summary>A boolean value column.</summary>
    Bool = 4,

    /// <summary>A string value column.</summary>
    String = 5,
}
