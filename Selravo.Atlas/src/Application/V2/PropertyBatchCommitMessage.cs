using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// Shared structured commit messages for property batches, both save paths of
/// ADR-060 §10 — count-collapsed and one-bundle-ready. The single-item form keeps
/// the historical "Add/Update/Remove property &lt;name&gt;" wording; the general
/// form is identical on REST and MCP so a shared bundle log reads uniformly.
/// </summary>
internal static class PropertyBatchCommitMessage
{
    /// <summary>
    /// One item gives the named form, for example "Add property Flow". Any other count, including
    /// zero, gives "Add 0 properties" or "Add 3 properties".
    /// </summary>
    public static string Add(IReadOnlyList<AddPropertyRequest> items) =>
        items.Count == 1 ? $"Add property {items[0].Name}" : $"Add {items.Count} properties";

    /// <summary>
    /// Names the item key, not the update body's own Name field.
    /// </summary>
    public static string Update(IReadOnlyList<PropertyUpdateItem> items) =>
        items.Count == 1 ? $"Update property {items[0].Name}" : $"Update {items.Count} properties";

    public static string Remove(IReadOnlyList<string> names) =>
        names.Count == 1 ? $"Remove property {names[0]}" : $"Remove {names.Count} properties";
}
