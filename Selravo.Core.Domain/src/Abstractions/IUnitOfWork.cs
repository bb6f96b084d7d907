namespace Selravo.Core.Domain.Abstractions;

/// <summary>
/// Defines a contract for managing database transactions and persisting changes made within a transaction to the data
/// store.
/// </summary>
/// <remarks>Use this interface to coordinate multiple repository operations within a single transaction, ensuring
/// that all changes are committed atomically. Typically, repository methods operate within the context of a unit of
/// work, and SaveChangesAsync is called to persist accumulated changes. This pattern is
/// commonly used to group related data modifications and maintain consistency across multiple entities.</remarks>
public interface IUnitOfWork
{
	/// <summary>
	/// The count is wrapped in a Result, so implementations can report a failed save as an Error.
	/// </summary>
	Task<Result<int>> SaveChangesAsync(CancellationToken ct = default);
}
