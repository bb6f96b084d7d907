/*
 * Builds commit message text for data type batches. A single item is named; any other count,
 * including zero, is given as a number, so items[0] is read only when it exists.
 */
using Selravo.Atlas.Application.V2;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2;

internal static class DataTypeBatchCommitMessage
{
    public static string Add(IReadOnlyList<AddDataTypeRequest> items)
        => items.Count == 1 ? "Add data type " + items[0].Name : $"Add {items.Count} data types";

    public static string Update(IReadOnlyList<DataTypeUpdateItem> items)
        => items.Count == 1 ? "Update data type " + items[0].Name : $"Update {items.Count} data types";

    public static string Remove(IReadOnlyList<string> names)
        => names.Count == 1 ? "Remove data type " + names[0] : $"Remove {names.Count} data types";
}
