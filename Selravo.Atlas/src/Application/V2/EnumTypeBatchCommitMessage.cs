using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2;

/// <summary>
/// Auto-commit message builders for V2 batch enum-type writes: each batch
/// command passes an explicit deterministic message. A single-item batch
/// uses the per-item message so the commit matches the single-item
/// endpoint's.
/// </summary>
internal static class EnumTypeBatchCommitMessage
{
    /// <summary>
    /// One item names the type; any other count, including zero, uses the count, e.g. "Add 3 enum
    /// types".
    /// </summary>
    public static string Add(IReadOnlyList<AddEnumTypeRequest> items)
        => items.Count == 1
            ? $"Add enum type {items[0].Name}"
            : $"Add {items.Count} enum types";

    public static string Update(IReadOnlyList<EnumTypeUpdateItem> items)
        => items.Count == 1
            ? $"Update enum type {items[0].Name}"
            : $"Update {items.Count} enum types";

    /// <summary>
    /// Names are used as given; a blank single name still takes the single-item form.
    /// </summary>
    public static string Remove(IReadOnlyList<string> names)
        => names.Count == 1
            ? $"Remove enum type {names[0]}"
            : $"Remove {names.Count} enum types";
}
