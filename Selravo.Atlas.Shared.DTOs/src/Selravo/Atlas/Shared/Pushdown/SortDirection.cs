namespace Selravo.Atlas.Shared.Pushdown;

/// <summary>
/// Sort direction.
/// </summary>
public enum SortDirection
{
    /// <summary>
    /// Asc is 0, so a default-initialized direction sorts ascending.
    /// </summary>
    Asc,
    Desc
}
