namespace Selravo.Atlas.Application.Export;

/// <summary>
/// Kind of model an export is taken from.
/// </summary>
public enum ExportScope
{
    /// <summary>
    /// Explicit values keep the numbers stable if members are reordered.
    /// </summary>
    Domain = 0,
    Library = 1,
}
