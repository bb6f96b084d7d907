/*
 * Pairs an entity with the kind of change recorded for it.
 */
namespace Selravo.Core.Domain.Abstractions;

public sealed record TrackedChange<T>(T Entity, ChangeState State);
