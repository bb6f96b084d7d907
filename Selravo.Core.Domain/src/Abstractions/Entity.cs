/*
 * Base for identified domain objects that queue domain events, which callers read and then clear.
 */
namespace Selravo.Core.Domain.Abstractions;

public abstract class Entity<TId>
{
    public required TId Id { get; init; }

    private readonly List<IDomainEvent> _domainEvents = new();

    /// <summary>
    /// Returns a new list, so a later ClearDomainEvents does not empty a list already returned.
    /// </summary>
    public IReadOnlyList<IDomainEvent> GetDomainEvents() => _domainEvents.ToList();
    public void ClearDomainEvents() => _domainEvents.Clear();
    protected void RaiseDomainEvent(IDomainEvent domainEvent) => _domainEvents.Add(domainEvent);
}
