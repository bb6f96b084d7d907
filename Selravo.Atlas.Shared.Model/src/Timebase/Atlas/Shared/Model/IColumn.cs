namespace Selravo.Atlas.Shared.Model;

public interface IColumn
{
    /// <summary>
    /// Rows in use. Capacity can exceed it.
    /// </summary>
    int Count { get; }

    /// Allocated slot count.
    int Capacity { get; }

    System.Type ElementType { get; }

    int GrowthCount { get; }

    // Ensures the column has at least minCapacity slots allocated.
    void EnsureCapacity(int minCapacity);

    // Allocates the next row's slot. Returns the new row index.
    int AddEntry();

    /// <summary>
    /// Value-type elements are boxed on every call.
    /// </summary>
    object? GetBoxed(int row);

    void SetBoxed(int row, object? value);

    bool IsNull(int row);
    void SetNull(int row);
}
