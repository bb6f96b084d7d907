using System.Diagnostics;

using Microsoft.Extensions.Logging;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Atlas.Infrastructure.Persistence.Validation;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Validation;

/// <summary>
/// Validation status for a domain's entire def set. It resolves the branch's HEAD SHA read-only
/// and checks the verdict cache. On a miss it opens the domain on the pinned SHA inside
/// <c>ExecuteDomainReadAsync</c>, validates it and caches the verdict.
///
/// A verdict counts as having touched connectors when the domain defines a rowset-template
/// instance map. The cache ages such verdicts out after its freshness window. Verdicts without
/// connectors are kept with no TTL.
/// </summary>
internal sealed class GetDomainValidationStatusQueryHandler
    : IQueryHandler<GetDomainValidationStatusQuery, ValidationStatusResponse>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;
    private readonly IValidationVerdictCache _cache;
    private readonly ILogger<GetDomainValidationStatusQueryHandler> _logger;

    public GetDomainValidationStatusQueryHandler(
        IAtlasWriteOrchestrator orchestrator,
        IValidationVerdictCache cache,
        ILogger<GetDomainValidationStatusQueryHandler> logger)
    {
        _orchestrator = orchestrator;
        _cache = cache;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result<ValidationStatusResponse>> Handle(
        GetDomainValidationStatusQuery request,
        CancellationToken ct)
    {
        // Timed for the validation-read log, cache hits included.
        var stopwatch = Stopwatch.StartNew();

        // Read-only HEAD resolution first: a cache hit serves without ever opening Persistence.
        var sha = await _orchestrator.ResolveReadShaAsync(request.Branch, ct);

        // A null SHA skips the cache and falls through to the full domain read below.
        if (sha is not null && _cache.TryGet(request.Branch, request.Domain, sha, out var cached))
        {
            // Cached is non-null whenever TryGet returns true, so the null-forgiving operator only
            // silences the out-parameter annotation.
            var hit = Describe(request.Branch, sha, cached!.Violations, cached.Blocking);

            // Passing null for touchedConnectors routes hits to the Debug log, keeping Information
            // for live validations.
            LogRead(request, outcome: "hit", sha, stopwatch.Elapsed, touchedConnectors: null);

            return Result.Success(hit);
        }

        // Captured from inside the read callback, since the SHA actually pinned may differ from
        // the one resolved above.
        string? pinnedSha = null;
        var touchedConnectors = false;

        var result = await _orchestrator.ExecuteDomainReadAsync<ValidationStatusResponse>(
            request.Domain,
            request.Branch,
            async (persistence, pinned, innerCt) =>
            {
                var validation = await persistence.ValidateAsync(null, innerCt);
                var blocking = DraftSaveGate.IsBlocking(validation, persistence.FatalRuleIds);

                // Any rowset-template instance map marks the verdict as connector-dependent, which
                // makes the cache expire it after its freshness window.
                touchedConnectors = persistence.InstanceMaps.GetAllInstanceMaps()
                    .Any(def => InstanceMapExpander.DetectMode(def) == InstanceMapMode.RowsetTemplate);

                pinnedSha = pinned;

                // ComputedAt is passed as default because the cache overwrites it with its own
                // clock on Set.
                _cache.Set(
                    request.Branch,
                    request.Domain,
                    pinned,
                    new ValidationVerdict(validation.Violations, blocking, touchedConnectors, default));

                // The response reports the pinned SHA, the same key the verdict was cached under.
                return Result.Success(Describe(request.Branch, pinned, validation.Violations, blocking));
            },
            ct);

        // Only a successful read assigns pinnedSha, so the log is skipped on failure rather than
        // reading a null SHA.
        if (result.IsSuccess)
        {
            LogRead(request, outcome: "miss", pinnedSha!, stopwatch.Elapsed, touchedConnectors);
        }

        return result;
    }

    private void LogRead(GetDomainValidationStatusQuery request, string outcome, string sha, TimeSpan elapsed, bool? touchedConnectors)
    {
        // Logs the first 8 characters; shorter values, including an empty SHA, are logged whole.
        var shortSha = sha.Length > 8 ? sha[..8] : sha;

        if (touchedConnectors.HasValue)
        {
            _logger.LogInformation(
                "validation read: {Outcome} branch={Branch} domain={Domain} sha={Sha} elapsedMs={ElapsedMs:F1} touchedConnectors={TouchedConnectors}",
                outcome, request.Branch, request.Domain, shortSha, elapsed.TotalMilliseconds, touchedConnectors.Value);
        }
        else
        {
            _logger.LogDebug(
                "validation read: {Outcome} branch={Branch} domain={Domain} sha={Sha} elapsedMs={ElapsedMs:F1}",
                outcome, request.Branch, request.Domain, shortSha, elapsed.TotalMilliseconds);
        }
    }

    /// <summary>
    /// Overload for callers holding a raw ValidationResult; the blocking decision is computed here
    /// from the fatal rule ids.
    /// </summary>
    internal static ValidationStatusResponse Describe(
        string branch,
        string sha,
        ValidationResult result,
        IReadOnlyCollection<string> fatalRuleIds)
        => Describe(branch, sha, result.Violations, DraftSaveGate.IsBlocking(result, fatalRuleIds));

    internal static ValidationStatusResponse Describe(
        string branch,
        string sha,
        IReadOnlyList<ValidationViolation> violations,
        bool blocking)
    {
        // The dedup, hard caps, and severity ordering live in ValidationViolationGrouper.
        var grouping = ValidationViolationGrouper.Group(violations.Select(v => new ValidationViolationDto(
            v.RuleId,
            v.Severity.ToString(),
            v.FilePath,
            v.JsonPointer,
            v.InstanceId,
            v.Message,
            v.Suggestion,
            v.Occurrences)).ToArray());

        // Error and warning totals sum Occurrences over every violation, so they stay complete
        // even when the lists below are capped.
        return new ValidationStatusResponse(
            branch,
            sha,
            violations.Where(v => v.Severity == ValidationSeverity.Error).Sum(v => v.Occurrences),
            violations.Where(v => v.Severity == ValidationSeverity.Warning).Sum(v => v.Occurrences),
            blocking,
            grouping.Violations,
            grouping.Groups,
            grouping.OmittedViolationCount,
            grouping.OmittedGroupCount);
    }
}
