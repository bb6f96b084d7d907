using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Persistence.Validation;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// The namespace differs from the folder, so these extensions are found with the Persistence
/// namespace in scope.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Registers the ontology store, instance map store, and validation layer as singletons.
    /// Call this on the startup service collection (OBJM.md §1.8).
    /// </summary>
    public static IServiceCollection AddAtlasPersistence(this IServiceCollection services)
    {
        services.AddSingleton<IOntologyStore, OntologyStore>();
        services.AddSingleton<IInstanceMapStore, InstanceMapStore>();
        services.AddSingleton<IUriSuggestionService, UriSuggestionService>();
        services.AddSingleton<ISubClassOfWalker, SubClassOfWalker>();
        // The container picks which AtlasPersistence constructor to use from these registrations.
        // None of them registers a ValidationPipeline.
        services.AddSingleton<Selravo.Atlas.Infrastructure.Persistence.AtlasPersistence>();
        return services;
    }

    /// <summary>
    /// Registers AtlasPersistence backed by the two separate per-kind stores with independent
    /// configurable paths (OBJM.md §1.8, §3.5.1). Also wires per-store D10 resolvers against the
    /// matching path (extension-dispatched on the specific leaf).
    /// </summary>
    public static IServiceCollection AddAtlasPersistence(this IServiceCollection services, Action<AtlasPersistenceOptions> configure)
    {
        var options = new AtlasPersistenceOptions();
        configure(options);
        // Configure runs once, at registration time. The options object is a single instance
        // shared by both resolvers below.
        services.AddSingleton(options);
        services.AddSingleton<IOntologyStore, OntologyStore>();
        services.AddSingleton<IInstanceMapStore, InstanceMapStore>();
        services.AddSingleton<IUriSuggestionService, UriSuggestionService>();
        services.AddSingleton<ISubClassOfWalker, SubClassOfWalker>();
        services.AddSingleton<Selravo.Atlas.Infrastructure.Persistence.AtlasPersistence>();

        services.AddSingleton<IDomainResolver>(sp =>
        {
            var opts = sp.GetRequiredService<AtlasPersistenceOptions>();
            // The root falls back from the domains root, to the ontology path, to the current
            // directory at resolve time. The library resolver uses the same chain so that both
            // resolve against one root.
            var root = opts.DomainsRootPath ?? opts.OntologyPath ?? Environment.CurrentDirectory;
            return new DomainResolver(root);
        });

        services.AddSingleton<ILibraryResolver>(sp =>
        {
            var opts = sp.GetRequiredService<AtlasPersistenceOptions>();
            var root = opts.DomainsRootPath ?? opts.OntologyPath ?? Environment.CurrentDirectory;
            return new LibraryResolver(root);
        });

        return services;
    }
}
