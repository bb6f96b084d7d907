namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Supported pushdown comparison operators.
/// </summary>
public enum PushdownCompareOp
{
    /// <summary>
    /// Members take implicit values 0 to 5 in this order; adding or reordering shifts any value
    /// stored or sent as a number.
    /// </summary>
    Eq,
    Neq,
    Lt,
    Lte,
    Gt,
    Gte
}
