/*
 * Checks whether an instance or type, optionally with one property, exists in the cached committed
 * world for a branch and domain. On success it returns a resolution record that carries the cached
 * world with the matching entity, archetype and component id. Each method returns null at the
 * first missing piece: no cached world, an unknown instance or type URI, an unknown property URI,
 * or a property that is not among the archetype's components.
 */
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>Single-hop "is this pair on the committed world" resolver over Infrastructure's world cache: property gate + instance resolution.</summary>
internal sealed class ValueSubscriptionResolver : IValueSubscriptionResolver
{
    private readonly IWorldCache _worldCache;

    public ValueSubscriptionResolver(IWorldCache worldCache) => _worldCache = worldCache;

    /// <summary>
    /// The checks run in order: find the entity by URI, map the property URI to a component id,
    /// then require that id in the entity's archetype. A property known to the world but held only
    /// by other archetypes therefore still yields null.
    /// </summary>
    public InstancePropertyResolution? ResolveInstanceProperty(string branch,string domain,string instanceUri,string propertyUri)
    {
        // A null cache entry means there is no world for this branch and domain, so nothing can
        // resolve.
        var cached=_worldCache.Get(branch,domain);
        if(cached is null)return null;
        var world=cached.World;
        if(!world.UriToEntityIndex.TryGetValue(instanceUri,out var entity))return null;
        if(!world.Components.TryGetId(propertyUri,out var compId))return null;
        // Item1 of GetEntity is used as the entity's archetype; it is checked for the component
        // and carried in the result.
        var archetype=world.GetEntity(entity).Item1;
        if(Array.IndexOf(archetype.ComponentIds,compId)<0)return null;
        return new InstancePropertyResolution(cached,entity,compId,archetype);
    }

    public InstanceResolution? ResolveInstance(string branch,string domain,string instanceUri)
    {
        var cached=_worldCache.Get(branch,domain);
        if(cached is null)return null;
        var world=cached.World;
        if(!world.UriToEntityIndex.TryGetValue(instanceUri,out var entity))return null;
        return new InstanceResolution(cached,entity,world.GetEntity(entity).Item1);
    }

    public TypePropertyResolution? ResolveTypeProperty(string branch,string domain,string typeUri,string propertyUri)
    {
        var cached=_worldCache.Get(branch,domain);
        if(cached is null)return null;
        var world=cached.World;
        // Types resolve through the archetype's label rather than through the URI-to-entity index
        // used for instances.
        var archetype=world.FindArchetypeByLabel(typeUri);
        if(archetype is null)return null;
        if(!world.Components.TryGetId(propertyUri,out var compId))return null;
        if(Array.IndexOf(archetype.ComponentIds,compId)<0)return null;
        return new TypePropertyResolution(cached,archetype,compId);
    }

    public TypeResolution? ResolveType(string branch,string domain,string typeUri)
    {
        var cached=_worldCache.Get(branch,domain);
        if(cached is null)return null;
        var archetype=cached.World.FindArchetypeByLabel(typeUri);
        if(archetype is null)return null;
        return new TypeResolution(cached,archetype);
    }
}
