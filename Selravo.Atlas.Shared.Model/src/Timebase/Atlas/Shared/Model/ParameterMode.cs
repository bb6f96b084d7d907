namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// How a parameter's collection passes its elements to a function.
///
///   PointAligned  — one element per row.
///
///   RangeArray    — all elements passed as an array.
/// </summary>
public enum ParameterMode
{
    /// <summary>
    /// PointAligned is zero and so is the default value.
    /// </summary>
    PointAligned = 0,
    RangeArray = 1
}
