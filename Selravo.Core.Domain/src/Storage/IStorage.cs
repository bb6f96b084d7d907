using Selravo.Core.Domain.Abstractions;
namespace Selravo.Core.Domain.Storage;

/// <summary>
/// Defines a generic interface for performing CRUD operations on aggregate roots stored in a data store.
/// </summary>
public interface IStorage<T, TId>
    where T : AggregateRoot<TId>
{
    public string Filename { get; }
    public int Count { get; }
    Task<List<T>> GetAllAsync();
    /// <summary>
    /// Returns T rather than a Result, so there is no error wrapper here.
    /// </summary>
    Task<T> GetAsync(TId id);
    Task<T> AddAsync(T domain);
    Task<T> UpdateAsync(T domain);
    /// <summary>
    /// Takes an id, unlike the repository's Delete, which takes the entity.
    /// </summary>
    Task<T> DeleteAsync(TId id);
}
