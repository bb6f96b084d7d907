/*
 * Four positional records carry a cached world and an archetype, and optionally an entity id and a
 * component id, separating type-level from instance-level and whole from per-component lookups.
 */
namespace Selravo.Atlas.Presentation.Hubs;

using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Shared.Model;

public sealed record TypePropertyResolution(
    CachedWorld Cached,
    Archetype Archetype,
    int ComponentId);

public sealed record TypeResolution(
    CachedWorld Cached,
    Archetype Archetype);

/// <summary>
/// Archetype comes last here, after EntityId and ComponentId, so positional construction and
/// deconstruction must follow this order.
/// </summary>
public sealed record InstancePropertyResolution(
    CachedWorld Cached,
    int EntityId,
    int ComponentId,
    Archetype Archetype);

public sealed record InstanceResolution(
    CachedWorld Cached,
    int EntityId,
    Archetype Archetype);
