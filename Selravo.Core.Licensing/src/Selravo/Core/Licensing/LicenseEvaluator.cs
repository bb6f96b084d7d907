using Microsoft.Extensions.Logging;
using Selravo.Portal.Shared.Metrics;

namespace Selravo.Core.Licensing;

/// <summary>
/// Policy-aware. The metric's limit sets the quota; the metric's policy decides how much of an
/// observed overage is tolerated; the observation window decides how that quota is spent.
/// </summary>
public sealed class LicenseEvaluator : ILicenseEvaluator
{
    /// <summary>Reason text when nothing is cached - the fail-open signature.</summary>
    public const string ReasonNoLicenseCached = "No license cached";

    /// <summary>Reason text when a license is cached but does not declare the queried metric.</summary>
    public const string ReasonMetricNotDeclared = "Metric not declared by the active license";

    /// <summary>
    /// Reason-text prefix when an evaluation was decided against the default tier rather than a
    /// licensed entitlement. An operator reading the log must be able to tell an unlicensed install
    /// apart from a licensed one ending in an over-tolerance event, so the prefix is a fixed
    /// vocabulary item rather than a per-call-site string.
    /// </summary>
    public const string ReasonDefaultPrefix = "Unlicensed - default limits";

    /// <summary>
    /// Prepended to the accumulator key on the default tier so it cannot collide with a licensed
    /// metric of the same name.
    /// </summary>
    public const string DefaultAccumulatorPrefix = "default:";

    /// <summary>Which enforcement tier decided a given evaluation.</summary>
    private enum Tier { Licensed, Default }

    private readonly ILicenseCache _cache;
    private readonly ILicenseStateStore _stateStore;
    private readonly ILogger<LicenseEvaluator> _logger;
    private readonly LicenseDefaults _defaults;
    private int _inGraceWarned;
    private int _graceEndedWarned;

    public LicenseEvaluator(
        ILicenseCache cache,
        ILicenseStateStore stateStore,
        ILogger<LicenseEvaluator> logger,
        LicenseDefaults? defaults = null)
    {
        _cache = cache;
        _stateStore = stateStore;
        _logger = logger;
        // Without defaults supplied, the empty default tier is used.
        _defaults = defaults ?? LicenseDefaults.None;
    }

    /// <inheritdoc />
    public LicenseEvaluation Evaluate(string metric, double amount)
    {
        var (defn, tier, denial) = ResolveMetric(metric);
        if (denial is not null)
        {
            // Policy is forced to Delayed whenever the metric cannot be resolved, because no
            // definition exists to read one from.
            return new LicenseEvaluation(LicenseOutcome.Error, EnforcementPolicy.Delayed, null, null, null, null, denial);
        }
        var definition = defn!.Value;

        var policy = (EnforcementPolicy?)definition.Policy ?? EnforcementPolicy.Delayed;

        // Take `now` first so both the tampering check and the assignment below refer to the exact
        // same instant. Sampling it twice - once for the comparison, once for the assignment - lets
        // a legitimate "now" sneak past validation and then overwrite the persisted watermark with a
        // value that was never actually checked.
        var now = DateTime.UtcNow;
        var stateLocal = _stateStore.Current;
        // Only a backward step larger than 24 hours below the stored watermark is refused. A step
        // of up to 24 hours is allowed, but the watermark stays where it was.
        if (now + TimeSpan.FromHours(24) < stateLocal.LastSeenUtc)
        {
            // The 24-hour tolerance exists for NTP slew and DST: a small negative step must not be
            // mistaken for tampering. A step beyond it cannot be explained by either - and the
            // evaluator fails closed on it, because the whole point of the watermark is to deny the
            // "roll the clock back to reset a window" exploit.
            _logger.LogWarning(
                "Clock tamper detected: now={Now} lastSeen={LastSeen}", now, stateLocal.LastSeenUtc);
            return new LicenseEvaluation(LicenseOutcome.Error, EnforcementPolicy.Delayed, null, null, null, null, "Clock tampered");
        }
        // The watermark only ever moves forward. A tolerated backward step leaves it at the later
        // instant, so repeated small steps cannot walk it back.
        if (now > stateLocal.LastSeenUtc)
        {
            _stateStore.Update(s => s.LastSeenUtc = now);
        }

        // Announce default-tier enforcement once, after the clock-tamper check and the watermark
        // advance.
        if (tier == Tier.Default)
        {
            WarnOnceAboutDefaultTier(now);
        }

        // Once the default-tier grace has elapsed on an install that never held a licence, the
        // metric is decided by its declared policy alone.
        if (tier == Tier.Default && !_defaults.IsInGrace(now) && !HasEverBeenLicensed)
        {
            return new LicenseEvaluation(
                LicenseOutcome.Unlicensed,
                policy,
                null,
                null,
                null,
                null,
                $"{ReasonDefaultPrefix}: grace period ended {_defaults.GraceEndsAtUtc:u}");
        }

        // A missing limit becomes 0. Any positive amount is then over the limit, and the wall
        // alone decides between OverLimit and OverTolerance.
        var limit = definition.Limit.GetValueOrDefault();
        if (definition.Window is null)
        {
            // Static count (agents=5).
            var wall = EnforcementTolerance.WallFor(limit, policy);
            var outcome = Classify(amount, limit, wall);

            return new LicenseEvaluation(
                outcome,
                policy,
                IsUnlimited(limit) ? null : limit,
                wall,
                IsUnlimited(limit) ? null : limit - amount,
                null,
                Reason(tier, outcome, $"Static-count metric '{metric}' over limit (proposed {amount} > limit {limit})"));
        }

        // The window anchor is the licence's own issuance, NEVER the first observation: until the
        // anchor is canonical, evaluators in the same fleet compute different windows for the same
        // instant and the breach is disagreed on.
        var anchor = WindowAnchor(metric, tier);
        if (anchor is null)
        {
            return new LicenseEvaluation(
                LicenseOutcome.Error,
                policy,
                null,
                null,
                null,
                null,
                "No contributing license for windowed metric");
        }

        var window = definition.Window.Value;
        var (windowStart, windowEnd) = WindowBounds(anchor.Value, window, now);

        // v1: per-instance accumulators.
        stateLocal.Accumulators.TryGetValue(AccumulatorKey(metric, tier), out var existing);

        // A stored accumulator whose start differs from the computed window belongs to an earlier
        // window, so it is replaced with zero instead of being carried forward.
        if (existing is null || existing.WindowStart != windowStart)
        {
            // New window OR first observation: rebuild the entire accumulator from scratch.
            var fresh = new RateAccumulator(windowStart, Value: 0);
            // The fresh zero accumulator is persisted before classification, so a refused
            // evaluation still leaves the new window recorded.
            _stateStore.Update(s => s.Accumulators[AccumulatorKey(metric, tier)] = fresh);
            existing = fresh;
        }

        // Proposed usage is current accumulator + the amount this caller wants to consume.
        // Evaluate BEFORE recording - if the call is being refused, no usage was consumed.
        var perInstanceLimit = limit; // v1: no multi-instance merging
        // This sum is only classified here and never persisted. A caller that is admitted has to
        // call Record for the usage to count.
        var proposed = existing.Value + amount;
        var threshold = EnforcementTolerance.WallFor(perInstanceLimit, policy);
        var rateOutcome = Classify(proposed, perInstanceLimit, threshold);

        return new LicenseEvaluation(
            rateOutcome,
            policy,
            IsUnlimited(perInstanceLimit) ? null : perInstanceLimit,
            threshold,
            IsUnlimited(perInstanceLimit) ? null : perInstanceLimit - existing.Value,
            windowEnd,
            Reason(tier, rateOutcome, $"Windowed metric '{metric}' would exceed limit (current {existing.Value} + {amount} > limit {perInstanceLimit})"));
    }

    /// <inheritdoc />
    public void Record(string metric, double amount)
    {
        var (defn, tier, denial) = ResolveMetric(metric);
        if (denial is not null)
        {
            throw new InvalidOperationException(
                $"Cannot Record on unknown metric '{metric}' - no active license or default tier carries it.");
        }
        var definition = defn!.Value;

        if (definition.Window is null)
        {
            throw new InvalidOperationException(
                $"Cannot Record on static-count metric '{metric}'. Count is caller-owned.");
        }

        var nowAnchor = WindowAnchor(metric, tier);
        if (nowAnchor is null)
        {
            throw new InvalidOperationException(
                $"No contributing license iat for windowed metric '{metric}'");
        }
        // A fresh clock read is used here, so a Record that lands across a window edge from its
        // Evaluate call counts toward the newer window.
        var (currentWindowStart, _) = WindowBounds(nowAnchor.Value, definition.Window.Value, DateTime.UtcNow);

        _stateStore.Update(s =>
        {
            // Self-healing rebuild if the accumulator silently fell out of the current bucket.
            s.Accumulators.TryGetValue(AccumulatorKey(metric, tier), out var acc);
            // This repeats the rebuild inside the update delegate, so the check and the write act
            // on the same state instance.
            if (acc is null || acc.WindowStart != currentWindowStart)
            {
                acc = new RateAccumulator(currentWindowStart, 0);
            }
            // Reconstruct via `with` so storage stays immutable. The indexed assignment persists it.
            s.Accumulators[AccumulatorKey(metric, tier)] = acc with { Value = acc.Value + amount };
        });
    }

    /// <inheritdoc />
    public double? CurrentUsage(string metric)
    {
        var (defn, tier, denial) = ResolveMetric(metric);
        if (denial is not null)
        {
            return null;
        }
        var definition = defn!.Value;

        if (definition.Window is null)
        {
            // Static-count metrics have no accumulator; "current usage" is not a concept.
            return null;
        }

        var anchor = WindowAnchor(metric, tier);
        if (anchor is null)
        {
            return null;
        }
        var (currentWindowStart, _) = WindowBounds(anchor.Value, definition.Window.Value, DateTime.UtcNow);

        // A stale accumulator from an earlier window reads as 0, which matches what Evaluate and
        // Record would rebuild it to.
        return _stateStore.Current.Accumulators.TryGetValue(AccumulatorKey(metric, tier), out var acc) && acc.WindowStart == currentWindowStart
            ? acc.Value
            : 0d;
    }

    /// <summary>
    /// Resolves which enforcement tier governs <paramref name="metric"/>, and the metric's
    /// definition under it.
    /// <para>
    /// A cached <b>licence</b> is the active tier: its metric set is its <b>entire</b> world (closed
    /// world / itemized-only mode), so a metric a licence does not name is not governed by it, is
    /// not read from the default tier, and cannot grow an accumulator. <b>Only</b> "no licence is
    /// cached" falls back to the default tier.
    /// </para>
    /// </summary>
    private (MetricDto? Definition, Tier Tier, string? Denial) ResolveMetric(string metric)
    {
        // Fallback to the default tier depends only on whether an effective licence exists, not on
        // whether the licence names this metric.
        if (_cache.Effective is not { } license)
        {
            // No licence is *active*: nothing has ever been issued, OR a stored row is no longer the
            // usable active one. The default tier governs in both cases.
            return _defaults.Metrics.TryGetValue(metric, out var dflt)
                ? (dflt, Tier.Default, null)
                : (null, Tier.Default, ReasonNoLicenseCached);
        }

        // A licence with a null metric set is treated as declaring nothing, so every query against
        // it is denied.
        return license.Metrics is not null && license.Metrics.TryGetValue(metric, out var metricDef)
            ? (metricDef, Tier.Licensed, null)
            : (null, Tier.Licensed, ReasonMetricNotDeclared);
    }

    /// <summary>
    /// The instant a metric's window is counted from. Licence-governed windows MUST anchor on the
    /// licence's canonical <c>iat</c> - one shared instant for the entire fleet, so every evaluator
    /// computes the same bounds for the same moment - NOT first observation (which reset on every
    /// restart). On the default tier the anchor is the default tier's own anchor, which is also a
    /// fleet-wide canonical instant.
    /// </summary>
    private DateTime? WindowAnchor(string metric, Tier tier)
    {
        if (tier == Tier.Default)
        {
            return _defaults.WindowAnchorUtc;
        }

        // A licence-tier anchor can be null when no cached licence contributes an issuance time
        // for this metric, and callers turn that into Error or an exception.
        var issuedAt = LicenseAggregator.EffectiveIssuedAt(metric, _cache.All, _cache.IssuedAtByLicenseId);
        return issuedAt is null
            ? null
            : System.DateTimeOffset.FromUnixTimeSeconds(issuedAt.Value).UtcDateTime;
    }

    /// <summary>
    /// Bounds of the window containing <paramref name="now"/>, counting whole windows from
    /// <paramref name="anchor"/>. Deterministic for a given anchor: independent of process start
    /// time and of which instance asks.
    /// </summary>
    private static (DateTime WindowStart, DateTime WindowEnd) WindowBounds(DateTime anchor, TimeSpan window, DateTime now)
    {
        var width = window.Ticks;
        // Integer division truncates toward zero, so when now is before the anchor the window
        // start lands at or after now rather than before it. With a 7-day width, anchor at day 10
        // and now at day 25, elapsedWindows is 2, giving a window from day 24 to day 31.
        var elapsedWindows = (now - anchor).Ticks / width;
        // Both bounds are rebuilt from the anchor's ticks instead of from now, so every evaluator
        // that shares an anchor and a width gets the same edges to the tick.
        var windowStart = new DateTime(anchor.Ticks + (elapsedWindows * width), DateTimeKind.Utc);
        return (windowStart, new DateTime(anchor.Ticks + ((elapsedWindows + 1) * width), DateTimeKind.Utc));
    }

    /// <summary>
    /// Rate-window accumulator key. A licensed metric counts under its <b>bare name</b> - that is
    /// the persisted state format. The default tier is namespaced, so it can never collide with a
    /// licensed metric of the same name.
    /// </summary>
    private static string AccumulatorKey(string metric, Tier tier) =>
        tier == Tier.Default ? DefaultAccumulatorPrefix + metric : metric;

    /// <summary>
    /// Announces, once per process, that enforcement is being made against the default tier. Until a
    /// licence is issued this is the only signal that limits which were silently ignored are now in
    /// force.
    /// </summary>
    private void WarnOnceAboutDefaultTier(DateTime now)
    {
        if (!_defaults.Exists)
        {
            return;
        }

        // A lapsed install and a grace-expired install share one flag, so only the first of those
        // two messages to fire is ever logged.
        if (HasEverBeenLicensed)
        {
            // A licence lapsed: say the true fact and the consequence.
            if (Interlocked.Exchange(ref _graceEndedWarned, 1) == 0)
            {
                _logger.LogWarning(
                    "LICENCE LAPSED: this install held a licence which has expired, and its grace period "
                    + "has run out. Entitlements are now the DEFAULT limits, enforced - which are lower "
                    + "than what was licensed. Renew with Portal to restore them.");
            }
            return;
        }

        if (!_defaults.IsInGrace(now))
        {
            if (Interlocked.Exchange(ref _graceEndedWarned, 1) == 0)
            {
                _logger.LogWarning(
                    "UNLICENSED: the grace period for this install ended {GraceEndedAt:u}. Entitlements are "
                    + "now refused with each metric's declared policy. Register this instance with Portal to "
                    + "obtain a licence.",
                    _defaults.GraceEndsAtUtc);
            }
            return;
        }

        if (Interlocked.Exchange(ref _inGraceWarned, 1) == 0)
        {
            var grace = _defaults.GraceEndsAtUtc is { } end
                ? $"grace ends {end:u} ({System.Math.Max(0, (int)(end - now).TotalDays)} days remaining)"
                : "this tier does not lapse";
            _logger.LogWarning(
                "UNLICENSED: no licence is cached, so this install is running on DEFAULT limits - {Grace}. "
                + "Register this instance with Portal to obtain a licence.",
                grace);
        }
    }

    /// <summary>
    /// Any negative limit counts as unlimited, not only -1.
    /// </summary>
    private static bool IsUnlimited(double limit) => limit < 0;

    /// <summary>
    /// Whether any licence has ever been issued to this install - independent of whether one is
    /// currently active. Remembered state: a licence that lapses is still a licence that existed.
    /// </summary>
    private bool HasEverBeenLicensed => _cache.All.Count > 0;

    /// <summary>
    /// Places <paramref name="amount"/> against the limit and the tolerance wall: within the limit,
    /// over it but not past the wall, or past the wall.
    /// </summary>
    private static LicenseOutcome Classify(double amount, double limit, double? wall)
    {
        if (IsUnlimited(limit) || amount <= limit)
        {
            return LicenseOutcome.Within;
        }

        // A null wall means no tolerance ceiling, so anything over the limit stays at OverLimit
        // and is never refused.
        return wall is { } tolerated && amount > tolerated
            ? LicenseOutcome.OverTolerance
            : LicenseOutcome.OverLimit;
    }

    /// <summary>
    /// Reason text for a classified evaluation. A licensed verdict carries text only when it is
    /// refused; a default-tier verdict always carries the default-tier prefix.
    /// </summary>
    private static string Reason(Tier tier, LicenseOutcome outcome, string denial)
    {
        var overTolerance = outcome == LicenseOutcome.OverTolerance;
        if (tier == Tier.Licensed)
        {
            // A licensed verdict that is admitted carries an empty reason, and Describe depends on
            // that to leave out the prefix.
            return overTolerance ? denial : "";
        }

        return overTolerance ? $"{ReasonDefaultPrefix}: {denial}" : ReasonDefaultPrefix;
    }
}
