namespace Selravo.Atlas.Application.V2;

/// <summary>
/// The commit message for a change to an instance map file, by what the batch does.
/// One item is named by the message; more than one gives the count.
/// </summary>
internal static class InstanceMapBatchCommitMessage
{
    /// <summary>
    /// The message for a change that adds one or more instance map files.
    /// </summary>
    public static string CreateFiles(IReadOnlyList<string> fileNames) =>
        fileNames.Count == 1 ? "Create instance map file " + fileNames[0] : $"Create {fileNames.Count} instance map files";

    /// <summary>
    /// The message for a change that adds an instance map to a file.
    /// </summary>
    public static string Add(IReadOnlyList<AddInstanceMapItem> items) =>
        items.Count == 1
            ? "Add instance map " + items[0].InstanceMap.Id + " to " + items[0].FileName
            : $"Add {items.Count} instance map definitions";

    /// <summary>
    /// The message for a change that updates one or more instance maps.
    /// </summary>
    /// <param name="items">The batch items; one item is named in the message, more give the count.</param>
    public static string Update(IReadOnlyList<InstanceMapUpdateItem> items) =>
        items.Count == 1 ? "Update instance map " + items[0].Id : $"Update {items.Count} instance map definitions";

    /// <summary>
    /// The message for a change that removes one or more instance maps.
    /// </summary>
    public static string Remove(IReadOnlyList<string> ids) =>
        ids.Count == 1 ? "Remove instance map " + ids[0] : $"Remove {ids.Count} instance map definitions";
}
