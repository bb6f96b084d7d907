namespace Selravo.Core.Domain.Abstractions;

/// <summary>
/// Provides a base type for aggregate root entities that encapsulate a cluster of associated domain objects.
/// </summary>
/// <remarks>Aggregate roots are the entry points for modifying and accessing the state of an aggregate in domain-driven
/// design. All state changes within the aggregate should occur through the aggregate root to maintain consistency and
/// enforce business rules. Derive from this class to define entities that act as consistency boundaries for a group of
/// related domain objects.</remarks>
/// <typeparam name="TId">The type used to uniquely identify the aggregate root.</typeparam>
public abstract class AggregateRoot<TId>
	: Entity<TId>
{
}
