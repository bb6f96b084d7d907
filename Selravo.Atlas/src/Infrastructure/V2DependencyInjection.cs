using Selravo.Atlas.Application.V2.Domains.Validation;
using Selravo.Atlas.Infrastructure.Sessions;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Views;

namespace Selravo.Atlas.Infrastructure;

public static class V2DependencyInjection
{
    public static IServiceCollection AddV2Services(this IServiceCollection services)
    {
        // Draft sessions (#801). Singleton store: drafts outlive individual chat threads.
        services.Configure<DraftSessionOptions>(_ => { });
        // Atlas v2 session authority (#1118).
        services.AddSingleton<IDraftSessionStore, DraftSessionStore>();
        // Singleton so every request sees one registry alongside the singleton draft store.
        services.AddSingleton<IDraftSessionRegistry, DraftSessionRegistry>();
        // Identifier draft lock: resolve the acting user from the ambient auth context.
        services.AddHttpContextAccessor();
        // The identity accessor is a singleton, so it reads the acting user through the HTTP
        // context accessor registered above.
        services.AddSingleton<IDraftReaderIdentityAccessor, AmbientDraftReaderIdentityAccessor>();
        // Validation flagged-finding reporting (#1207). Tests replace it.
        services.AddSingleton<ISaveValidationReporter, AmbientSaveValidationReporter>();
        // Atlas Term-layer write orchestrator (#1182, T3a of epic #1180).
        services.AddSingleton<IAtlasWriteOrchestrator, AtlasWriteOrchestrator>();
        services.AddSingleton<IValidationVerdictCache, ValidationVerdictCache>();
        services.AddSingleton<IWorldCacheEvents, WorldCacheEvents>();
        services.AddSingleton<IWorldCache, WorldCache>();
        services.AddSingleton<IWorldStalenessService, WorldStalenessService>();
        // No overrides here: DataDirectory stays empty, and JsonViewStore then falls back to the
        // current working directory.
        services.Configure<ViewStoreOptions>(_ => { });
        // Must stay a singleton: each instance holds its own cache and write lock, so two
        // instances would diverge and write the same files.
        services.AddSingleton<IViewStore, JsonViewStore>();
        services.Configure<CompiledWorldRecordStoreOptions>(_ => { });
        services.AddSingleton<ICompiledWorldRecordStore, CompiledWorldRecordStore>();
        services.AddSingleton<IFunctionCompilePreview, FunctionCompilePreview>();

        return services;
    }
}
