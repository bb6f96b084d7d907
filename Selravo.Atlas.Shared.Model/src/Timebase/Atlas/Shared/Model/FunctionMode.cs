namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Cardinality contract of a computational function.
///
///   MultiRow   — the function processes a window of rows.
///
///   SingleRow  — the function evaluates a single row.
/// </summary>
public enum FunctionMode
{
    /// <summary>
    /// MultiRow is zero and so is the default value.
    /// </summary>
    MultiRow = 0,
    SingleRow = 1
}
