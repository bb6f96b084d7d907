namespace Selravo.Atlas.Application.Import;

/// <summary>
/// One importable item of a model archive — a domain or a library — with what importing it needs
/// and whether it can be imported on the branch.
/// </summary>
/// <param name="Name">Domain folder name or library name.</param>
/// <param name="Kind"><c>"domain"</c> or <c>"library"</c>.</param>
/// <param name="Title">Label read from the item's ontology, if any.</param>
/// <param name="Description">Comment read from the item's ontology, if any.</param>
/// <param name="RequiredLibraries">Libraries of the archive the item imports, written with it when new.</param>
/// <param name="Status">How the item compares with what the branch holds.</param>
/// <param name="Reason">Why a <see cref="ModelImportStatus.Blocked"/> item cannot be imported.</param>
public sealed record ModelImportItem(
    string Name,
    string Kind,
    string? Title,
    string? Description,
    IReadOnlyList<string> RequiredLibraries,
    ModelImportStatus Status,
    string? Reason = null);
