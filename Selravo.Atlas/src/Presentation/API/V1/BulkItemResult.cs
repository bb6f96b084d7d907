namespace Selravo.Atlas.Presentation.API.V1;

/// <summary>
/// Per-item result for bulk fetch endpoints. Found=true with Item populated on
/// success; Found=false with a Problem on a missing item.
/// </summary>
/// <typeparam name="T">The item type returned for a found item.</typeparam>
public sealed record BulkItemResult<T>
{
    /// <summary>Whether the item was found.</summary>
    public bool Found { get; init; }

    /// <summary>The item on a found item; null otherwise.</summary>
    public T? Item { get; init; }

    /// <summary>The problem on a missing item; null on success.</summary>
    public BulkItemProblem? Problem { get; init; }

    /// <summary>Creates a <see cref="BulkItemResult{T}"/> for a found item.</summary>
    public static BulkItemResult<T> Ok(T item) => new() { Found = true, Item = item };

    /// <summary>Creates a <see cref="BulkItemResult{T}"/> for a missing item.</summary>
    public static BulkItemResult<T> NotFound(string id) => new()
    {
        Found = false,
        Problem = new BulkItemProblem(
            "https://problems.example/errors/not-found",
            "Not Found",
            404,
            $"'{id}' was not found.")
    };
}
