using System.Globalization;

namespace Selravo.Core.Licensing;

/// <summary>
/// Turns a <see cref="LicenseEvaluation"/> into the action a consumer takes. Having one place for
/// this is the point.
/// </summary>
public static class LicenseGate
{
    /// <summary>What to do with the thing being admitted.</summary>
    public static LicenseGateAction ActionFor(in LicenseEvaluation evaluation) => evaluation.Outcome switch
    {
        // Below the limit: nothing is happening.
        LicenseOutcome.Within => LicenseGateAction.Allow,

        // The tolerance the metric carries for being over its limit - admit, and say so.
        LicenseOutcome.OverLimit => LicenseGateAction.AllowWithWarning,

        // Past every tolerance the policy grants, and past the limit.
        LicenseOutcome.OverTolerance => LicenseGateAction.Refuse,

        // Anything else follows the metric's policy: a graceful metric is admitted with a warning,
        // every other policy refuses.
        _ => evaluation.Policy == EnforcementPolicy.Graceful
            ? LicenseGateAction.AllowWithWarning
            : LicenseGateAction.Refuse,
    };

    /// <summary>
    /// A message that says what the limit is, not only that it was reached.
    /// <para>
    /// "Limit reached" tells an operator something has failed. This tells them exactly how far over
    /// they are and what the tolerance has left - which is the whole point of the figure
    /// <see cref="LicenseEvaluation.Threshold"/> exists to carry.
    /// </para>
    /// </summary>
    public static string Describe(string metric, double usage, in LicenseEvaluation evaluation)
    {
        // These outcomes carry no limit or threshold figures, so the reason text is the only
        // message available.
        if (evaluation.Outcome is LicenseOutcome.Unlicensed or LicenseOutcome.Error)
        {
            return evaluation.Reason;
        }

        static string Number(double value)
        {
            // 12.0 reads as "12.0"; an operator expects "12".
            return value == Math.Floor(value) && Math.Abs(value) < 1e15
                ? ((long)value).ToString(CultureInfo.InvariantCulture)
                : value.ToString(CultureInfo.InvariantCulture);
        }

        var current = Number(usage);
        var limit = evaluation.Limit is { } licensed ? Number(licensed) : "its limit";
        string? wall = evaluation.Threshold is { } past ? Number(past) : null;

        // The refusal's own text is carried through rather than replaced by a generic clause.
        if (evaluation.Outcome == LicenseOutcome.OverTolerance)
        {
            var head = string.IsNullOrEmpty(evaluation.Reason)
                ? $"'{metric}' is {current} against a licensed entitlement of {limit}."
                : evaluation.Reason;
            // The wall and limit are compared as formatted strings, so the "Refused past" clause
            // is dropped when both render the same.
            return wall is null || wall == limit ? head : head + $" Refused past {wall}.";
        }

        var tail = wall is null
            ? $"'{metric}' is over its licensed entitlement of {limit} (now {current})."
            : $"'{metric}' is over its licensed entitlement of {limit} (now {current}) and will be "
              + $"refused past {wall}.";

        return string.IsNullOrEmpty(evaluation.Reason) ? tail : $"{evaluation.Reason}: {tail}";
    }
}
