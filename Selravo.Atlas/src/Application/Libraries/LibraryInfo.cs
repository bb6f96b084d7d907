namespace Selravo.Atlas.Application.Libraries;

/// <summary>Metadata describing a single library.</summary>
/// <param name="Name">Library name.</param>
/// <param name="Path">Resolved file path of the library.</param>
/// <param name="Description">Description read from the ontology, if any.</param>
/// <param name="IsReadOnly">Whether the library is a read-only system library.</param>
public sealed record LibraryInfo(
    string Name,
    string Path,
    string? Description = null,
    bool IsReadOnly = false);
