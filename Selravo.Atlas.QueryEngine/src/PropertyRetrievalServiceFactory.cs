/*
 * Builds property retrieval services for a given World, each receiving the external data store
 * injected once into this factory.
 */
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine;

public sealed class PropertyRetrievalServiceFactory : IPropertyRetrievalServiceFactory
{
    private readonly IExternalDataStore _externalDataStore;

    public PropertyRetrievalServiceFactory(IExternalDataStore externalDataStore)
    {
        _externalDataStore = externalDataStore;
    }

    public IPropertyRetrievalService Create(World world, IFunctionRegistry? functionRegistry = null)
    {
        // The registry passes through unchanged, and the last argument is always null.
        return new PropertyRetrievalService(world, _externalDataStore, functionRegistry, null);
    }
}
