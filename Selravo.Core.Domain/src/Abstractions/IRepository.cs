/*
 * Reads are asynchronous and cancellable, while Add, Update and Delete return a Result
 * synchronously.
 */
namespace Selravo.Core.Domain.Abstractions;

public interface IRepository<T, TId>
	where T : AggregateRoot<TId>
{
	Task<Result<T>> GetByIdAsync(TId id, CancellationToken ct = default);
	Task<Result<IReadOnlyList<T>>> GetAllAsync(CancellationToken ct = default);
	Result Add(T entity);
	Result Update(T entity);
	Result Delete(T entity);
}
