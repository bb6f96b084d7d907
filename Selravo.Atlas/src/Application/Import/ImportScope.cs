namespace Selravo.Atlas.Application.Import;

/// <summary>
/// Kind of model an archive is imported as.
/// </summary>
public enum ImportScope
{
    /// <summary>
    /// Explicit values keep the numbers stable if members are reordered.
    /// </summary>
    Domain = 0,
    Library = 1,
}
