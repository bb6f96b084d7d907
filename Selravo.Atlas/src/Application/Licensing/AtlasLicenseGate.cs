/*
 * Checks proposed totals for the "Types" and "Instances" metrics against an optional licence
 * evaluator and turns its decision into a Result. With no evaluator, every check succeeds without
 * counting anything. Type totals are counted after compiling for a domain and branch, while
 * instance totals are supplied by the caller. Both go through Apply, which allows the request,
 * allows it with a warning, or refuses it with a Forbidden error.
 */
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Licensing;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.Licensing;

namespace Selravo.Atlas.Application.Licensing;

/// <summary>
/// The single enforcement point for the commercial limits. A breach is
/// either <b>refused</b> or <b>allowed with a warning</b>, as the licence
/// evaluation decides.
/// </summary>
internal sealed class AtlasLicenseGate : IAtlasLicenseGate
{
    private readonly AtlasOntologyCounts _counts;
    private readonly ILogger<AtlasLicenseGate> _logger;
    /// <summary>
    /// When this is null, enforcement is off and every check returns success.
    /// </summary>
    private readonly ILicenseEvaluator? _evaluator;

    // One warning per (metric, outcome), not one per call, so that repeated
    // checks don't bury the log.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string Metric, LicenseOutcome Outcome), byte> _warnedOnce = new();

    public AtlasLicenseGate(
        AtlasOntologyCounts counts,
        ILogger<AtlasLicenseGate> logger,
        ILicenseEvaluator? evaluator = null)
    {
        _counts = counts;
        _logger = logger;
        _evaluator = evaluator;
    }

    public async Task<Result> CheckTypesAsync(
        string domain,
        string branch,
        CancellationToken cancellationToken = default)
    {
        if (_evaluator is null)
            return Result.Success();

        // The count runs only when an evaluator exists. It is cast to double to share Apply with
        // the instance check.
        var proposed = (double)await _counts.CountLicensedTypesAfterCompileAsync(domain, branch, cancellationToken);
        return Apply("Types", proposed);
    }

    public Result CheckInstances(int proposedComposedTotal)
    {
        if (_evaluator is null)
            return Result.Success();
        return Apply("Instances", proposedComposedTotal);
    }

    private Result Apply(string metric, double proposedTotal)
    {
        // The null-forgiving operator holds because both callers return early when the evaluator
        // is null.
        var evaluation = _evaluator!.Evaluate(metric, proposedTotal);
        var action = LicenseGate.ActionFor(evaluation);
        if (action is LicenseGateAction.Allow) return Result.Success();

        var detail = LicenseGate.Describe(metric, proposedTotal, evaluation);
        if (action is LicenseGateAction.AllowWithWarning)
        {
            // TryAdd returns false for a pair already seen, so this warning is logged once per
            // gate instance. The byte value is unused.
            if (_warnedOnce.TryAdd((metric, evaluation.Outcome), 0))
                _logger.LogWarning("Atlas is proceeding past a licence limit: {Message}", detail);
            return Result.Success();
        }

        // Refusals are logged on every call, unlike allowed-with-warning breaches.
        _logger.LogWarning(
            "Atlas refused a '{Metric}' request: {Message} (policy {Policy})",
            metric, detail, evaluation.Policy);
        return Result.Failure(AtlasLicenseErrors.LimitReached(metric, detail));
    }
}

public static class AtlasLicenseErrors
{
    /// <summary>
    /// For example, the "Types" metric gives the code "Error.LicenseTypesLimitReached". TrimEnd
    /// drops the trailing space when the reason is empty.
    /// </summary>
    public static Error LimitReached(string metric, string reason) => new(
        $"Error.License{metric}LimitReached",
        $"The '{metric}' entitlement does not permit this operation. {reason}".TrimEnd(),
        ErrorType.Forbidden);
}
