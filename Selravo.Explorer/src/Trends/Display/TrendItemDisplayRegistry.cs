using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Trends.Display;

/// <summary>
/// Maps a <see cref="TrendItemType"/> to its concrete display settings record
/// <see cref="System.Type"/>, so a type-specific editor can be rendered straight off the
/// record's <c>[Display]</c> metadata.
/// </summary>
public static class TrendItemDisplayRegistry
{
    /// <summary>
    /// The registered item types.
    /// </summary>
    public static IReadOnlyCollection<TrendItemType> KnownTypes => (IReadOnlyCollection<TrendItemType>)Map.Keys;

    /// <summary>
    /// Three kinds are registered; any other TrendItemType resolves to null, so callers must handle
    /// that. KnownTypes casts the key collection, which holds because Dictionary's KeyCollection
    /// implements IReadOnlyCollection.
    /// </summary>
    private static readonly IReadOnlyDictionary<TrendItemType, Type> Map =
        new Dictionary<TrendItemType, Type>
        {
            [TrendItemType.Line]  = typeof(LineDisplay),
            [TrendItemType.Area]  = typeof(AreaDisplay),
            [TrendItemType.State] = typeof(StateDisplay),
        };

    /// <summary>
    /// Resolve the concrete display settings record type for a trend item type.
    /// </summary>
    /// <param name="type">The explorer trend item type (as a <c>TrendItemType</c> enum).</param>
    /// <returns>The matching display record type, or <c>null</c> if unknown.</returns>
    public static Type? Resolve(TrendItemType type) =>
        Map.TryGetValue(type, out var t) ? t : null;
}
