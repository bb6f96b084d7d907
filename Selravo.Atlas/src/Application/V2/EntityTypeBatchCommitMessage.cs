/*
 * Builds commit message text for entity type batches. One item is named, as in "Update entity type
 * X"; any other count is given as a number, such as "Remove 3 entity types".
 */
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2;

internal static class EntityTypeBatchCommitMessage
{
    public static string Add(IReadOnlyList<AddEntityTypeRequest> items)
        => items.Count == 1 ? "Add entity type " + items[0].Name : $"Add {items.Count} entity types";

    public static string Update(IReadOnlyList<EntityTypeUpdateItem> items)
        => items.Count == 1 ? "Update entity type " + items[0].Name : $"Update {items.Count} entity types";

    public static string Remove(IReadOnlyList<string> names)
        => names.Count == 1 ? "Remove entity type " + names[0] : $"Remove {names.Count} entity types";
}
