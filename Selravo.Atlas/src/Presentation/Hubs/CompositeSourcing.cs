using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Presentation.Hubs;

// <summary>
// Registry-backed "is this component sourced per field" test for one entity.
// </summary>
internal static class CompositeSourcing
{
    /// <summary>
    /// Forwards to the world's own registry check, so the answer is only as current as that
    /// registry for this entity and component.
    /// </summary>
    internal static bool IsSourcedPerField(World world, int entityId, int componentId)
        => world.IsSourcedPerField(entityId, componentId);
}
