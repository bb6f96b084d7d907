namespace Selravo.Atlas.Application.V2;

using Selravo.Core.Domain.Abstractions;

/// <summary>
/// Applies ontology writes for a batch of items with all-or-nothing semantics.
/// It fails fast on the first item error, collecting the successful results for return,
/// and surfaces failure as a <see cref="Selravo.Core.Domain.Abstractions.Error"/>
/// with the index embedded in the message.
/// </summary>
public static class BatchWriter
{
    /// <summary>
    /// Applies <paramref name="apply"/> to each item in order, collecting the per-item results.
    /// Returns a <c>Failure</c> on the first item error with the failing index in the message,
    /// and no successful items are returned.
    /// </summary>
    public static Result<IReadOnlyList<TResult>> Apply<TItem, TResult>(
        IReadOnlyList<TItem> items,
        Func<TItem, Result<TResult>> apply)
    {
        // Sized to the batch so a fully successful run never regrows the list; on failure the
        // partial list is discarded, never returned.
        var results = new List<TResult>(items.Count);
        for (int i = 0; i < items.Count; i++)
        {
            // Items run strictly in order, so the reported index is the first failure and later
            // items are never applied.
            var outcome = apply(items[i]);
            if (outcome.IsFailure)
                return Result.Failure<IReadOnlyList<TResult>>(new BatchItemError(i, outcome.Error));
            results.Add(outcome.Value);
        }
        // An empty batch succeeds with an empty list here; callers use RejectEmpty to turn that
        // into a validation error.
        return Result.Success<IReadOnlyList<TResult>>(results);
    }

    /// <summary>
    /// Variant for writes that return success / failure only.
    /// The pass-through items are the original inputs.
    /// </summary>
    public static Result<IReadOnlyList<TItem>> Apply<TItem>(
        IReadOnlyList<TItem> items,
        Func<TItem, Result> apply)
        => Apply(items, item =>
        {
            // Adapts a plain Result to Result<TItem> so the single generic loop handles both kinds
            // of write.
            var r = apply(item);
            return r.IsSuccess ? Result.Success(item) : Result.Failure<TItem>(r.Error);
        });

    /// <summary>
    /// Rejects an empty batch with the empty-batch diagnostic.
    /// </summary>
    public static Error? RejectEmpty<TItem>(IReadOnlyList<TItem> items, string kind)
        => items.Count == 0
            ? new Error("Batch.Empty", $"No {kind} supplied — send at least one item.", ErrorType.Validation)
            : null;
}

/// <summary>
/// Wraps a per-item error with the index in the failing batch so callers can route the
/// diagnostic back to the right input.
/// </summary>
public sealed record BatchItemError(int Index, Error Inner)
    : Error("Batch.ItemFailed", $"Item {Index}: {Inner.Message}", Inner.ErrorCode);
