/*
 * Removes a domain's compiled world for one branch from the world cache and logs who asked. The
 * result is true when a world was removed and false when none was cached; both are successes. Only
 * a real removal is reported as freed licence consumption.
 */
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Licensing;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Compilation;

/// <summary>
/// The unload use case: remove the domain's compiled world from the cache,
/// stopping its instances from counting against the licence.
/// </summary>
public sealed record UnloadDomainCommand(string Domain, string Branch, CommitIdentity? UnloadedBy = null)
    : ICommand<bool>;

internal sealed class UnloadDomainCommandHandler : ICommandHandler<UnloadDomainCommand, bool>
{
    private readonly IWorldCache _worldCache;
    private readonly ILogger<UnloadDomainCommandHandler> _logger;
    private readonly IAtlasLicenseConsumptionReporter? _consumption;

    public UnloadDomainCommandHandler(
        IWorldCache worldCache,
        ILogger<UnloadDomainCommandHandler> logger,
        IAtlasLicenseConsumptionReporter? consumption = null)
    {
        _worldCache = worldCache;
        _logger = logger;
        _consumption = consumption;
    }

    public Task<Result<bool>> Handle(UnloadDomainCommand request, CancellationToken ct)
    {
        // The cache is keyed branch first; the return value tells whether an entry existed.
        var removed = _worldCache.Invalidate(request.Branch, request.Domain);
        // Without a supplied identity, the log lines attribute the unload to the anonymous
        // identity.
        var author = request.UnloadedBy ?? CommitIdentity.Anonymous;
        // With nothing removed, nothing was freed, so no consumption report is made; unloading an
        // unloaded domain still succeeds.
        if (!removed)
        {
            _logger.LogInformation(
                "{Author} unloaded {Branch}/{Domain}: it had no compiled world, so nothing changed.",
                author.DisplayName, request.Branch, request.Domain);
            return Task.FromResult(Result.Success(false));
        }
        _logger.LogInformation(
            "{Author} unloaded {Branch}/{Domain}: its world is removed and its instances no longer count toward the licence.",
            author.DisplayName, request.Branch, request.Domain);
        // Reported only after a successful removal, labelled as coming from an unload.
        _consumption.ReportFreedAllocation(_logger, "An unload");
        return Task.FromResult(Result.Success(true));
    }
}
