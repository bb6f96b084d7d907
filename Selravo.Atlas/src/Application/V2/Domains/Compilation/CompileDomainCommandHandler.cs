using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Atlas.Application.Licensing;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Validation;
using Selravo.Atlas.Infrastructure.Licensing;
using Selravo.Atlas.Infrastructure.Sessions;
using Selravo.Atlas.QueryEngine;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Compilation;

/// <summary>
/// CompileDomainCommand handler.
///
/// Runs the expansion queries via AtlasWriteOrchestrator.ExecuteDomainReadAsync
/// so the work observes a per-request AtlasPersistence pinned to a committed
/// repo state.
///
/// Builds the World from the WorldBuilder, constructs the CypherEngine,
/// caches by domain, and returns CompileResult counts for the API response.
/// </summary>
internal sealed class CompileDomainCommandHandler : ICommandHandler<CompileDomainCommand, CompileResult>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;
    private readonly IWorldCache _worldCache;
    private readonly IAtlasLicenseGate? _license;
    private readonly IExternalDataStore _externalStore;
    private readonly IReadOnlyDictionary<string, string> _libraryPaths;
    private readonly ILogger<CompileDomainCommandHandler> _logger;

    public CompileDomainCommandHandler(
        IAtlasWriteOrchestrator orchestrator,
        IWorldCache worldCache,
        IExternalDataStore externalStore,
        IConfiguration configuration,
        IAtlasLicenseGate? license = null,
        ILogger<CompileDomainCommandHandler>? logger = null)
    {
        _logger = logger ?? NullLogger<CompileDomainCommandHandler>.Instance;
        _orchestrator = orchestrator;
        _worldCache = worldCache;
        _license = license;
        _externalStore = externalStore;
        // Library name -> library path, from the FunctionLibraries section.
        // A domain's custom functions are bound from these libraries, so the
        // compile must load them or those functions resolve to nothing.
        _libraryPaths = configuration.GetSection("FunctionLibraries").Get<Dictionary<string, string>>()
            ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// Checks the compiled world's instances, together with those of every other
    /// loaded non-draft world, against the licence gate, then checks the domain's
    /// types. A domain replaces its own loaded world, so those instances are not
    /// counted against themselves. Automatic compiles and draft branches are not
    /// gated. The gate's refusal, or null when the load fits.
    /// </summary>
    private async Task<Error?> LicenceRefusalAsync(
        CompileDomainCommand request, CachedWorld cached, CancellationToken ct)
    {
        // With no gate registered there is nothing to check against, and an automatic compile is
        // never refused, so either case returns before any counting.
        if (_license == null || request.Automatic)
        {
            return null;
        }
        if (DraftSessionNaming.IsDraftBranch(request.Branch))
        {
            return null;
        }
        // The running total starts from this compile's own counts. Other loaded worlds are then
        // added to it, e.g. 1,200 here plus 800 and 500 elsewhere makes 2,500 checked against the
        // gate.
        var total = CompiledInstanceCounts.Of(cached);
        foreach (var allocation in _worldCache.List())
        {
            var (branch, domain, _) = allocation;
            // Draft branches are not gated themselves, so their cached worlds do not add to the
            // total either.
            if (DraftSessionNaming.IsDraftBranch(branch)) continue;
            // The entry for this same domain and branch is the world this compile replaces.
            // Counting it would charge the load twice.
            if (string.Equals(domain, request.Domain, StringComparison.Ordinal)
                && string.Equals(branch, request.Branch, StringComparison.Ordinal))
            {
                continue;
            }
            // An entry listed a moment ago may already have been removed, so a null result is
            // skipped rather than counted.
            var other = _worldCache.Get(branch, domain);
            if (other != null)
            {
                total += CompiledInstanceCounts.Of(other);
            }
        }
        // Instances are checked before types, so a refusal on instances means the type check never
        // runs.
        var instances = _license.CheckInstances(total.Total);
        if (instances.IsFailure)
        {
            return instances.Error;
        }
        var types = await _license.CheckTypesAsync(request.Domain, request.Branch, ct);
        return types.IsFailure ? types.Error : null;
    }

    public async Task<Result<CompileResult>> Handle(CompileDomainCommand request, CancellationToken ct)
    {
        return await _orchestrator.ExecuteDomainReadAsync<CompileResult>(
            request.Domain,
            request.Branch,
            async (persistence, pinnedSha, innerCt) =>
        {
            try
            {
                // Validate the authored input before building a World from it.
                // An invalid authoring state has nothing meaningful to compile,
                // so the compile stops here.
                await persistence.ValidateAndThrowIfInvalidAsync(null, innerCt);

                // The same registry goes to both the builder and the engine, so functions bound
                // during the build are the ones a query calls.
                var functionRegistry = new FunctionRegistry();
                var expanded = await persistence.ExpandAllAsync(innerCt);
                // The entity cap is fixed here rather than taken from configuration.
                var world = WorldBuilder.Build(persistence.Ontology, expanded, maxEntities: 50000,
                    functionRegistry: functionRegistry, libraryPaths: _libraryPaths);

                // The engine comes off the same freshly built world it wraps, so a
                // query reads the data the world was built from. Building it here
                // keeps the build-then-wrap coupling out of each query handler.
                var engine = new CypherEngine(world, functionRegistry: functionRegistry, externalStore: _externalStore);
                // A single timestamp serves as both the cache entry's time and the response's
                // CompiledAt, so the two always match.
                var now = DateTime.UtcNow;
                var compilationErrors = functionRegistry.GetCompilationErrors();
                // The pinned commit is recorded with the world so a later status query can compare
                // it with the branch head.
                var cached = new CachedWorld(world, engine, functionRegistry,
                    request.Domain, request.Branch, now, world.EntityCount, world.EdgeCount,
                    world.Archetypes.Count, CompiledAtSha: pinnedSha,
                    InstanceCount: world.NodeInstanceCount, PropertyCount: world.InstancePropertyCount);

                // A draft-routed read is neither checked against the licence
                // nor stored in the world cache.
                bool draftRouted = await _orchestrator.IsDraftRoutedReadAsync(request.Branch, pinnedSha, innerCt);
                if (!draftRouted)
                {
                    // The licence check runs after the world is built, because the counts it needs
                    // only exist once the world does. A refused compile is never stored, so it
                    // cannot push out the world that was loaded before it.
                    var refusal = await LicenceRefusalAsync(request, cached, innerCt);
                    if (refusal is not null)
                    {
                        return Result.Failure<CompileResult>(refusal);
                    }
                    // Storing replaces any world already cached for this domain and branch.
                    _worldCache.Store(cached);
                }

                return Result.Success(new CompileResult(
                    InstanceCount: cached.InstanceCount,
                    EntityCount: world.EntityCount,
                    EdgeCount: world.EdgeCount,
                    ArchetypeCount: world.Archetypes.Count,
                    CompiledAt: now,
                    FunctionErrors: compilationErrors,
                    PropertyCount: cached.PropertyCount));
            }
            // An invalid authoring state is the caller's error, not a failed
            // build: let the validation refusal propagate.
            catch (ValidationException)
            {
                // Rethrowing here keeps the general handler below from turning a validation
                // refusal into a "Compile.Failed" result.
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is left out of the filter, so it propagates instead of being logged
                // and reported as a failure.
                _logger.LogError(ex, "World compilation failed for domain {Domain} on branch {Branch}",
                    request.Domain, request.Branch);
                return Result.Failure<CompileResult>(new Error(
                    "Compile.Failed",
                    $"World compilation failed: {ex.Message} See the Atlas log for the stack trace.",
                    ErrorType.Failure));
            }
        }, ct);
    }
}
