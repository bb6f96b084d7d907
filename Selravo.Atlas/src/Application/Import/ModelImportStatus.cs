namespace Selravo.Atlas.Application.Import;

/// <summary>
/// How an imported model relates to what is already in the repository.
/// </summary>
public enum ModelImportStatus
{
    /// <summary>
    /// Explicit values keep stored or serialized numbers stable across reordering.
    /// </summary>
    New = 0,
    Exists = 1,
    Identical = 2,
    Blocked = 3,
}
