namespace Selravo.Core.Domain.Abstractions;

/// <summary>
/// Marks something that happened to an entity, raised through <see cref="Entity{TId}"/>.
/// </summary>
public interface IDomainEvent;
