using System;
using System.Collections.Generic;
using System.Linq;

using Selravo.Core.Licensing;
using Selravo.Pulse.Domain.Licenses;

namespace Selravo.Pulse.App;

/// <summary>
///     Pulse-canonical instance license rollup: the resolver's bucket thresholds (reused via
///     <see cref="LicenseValidity.Evaluate" />) over the instance's own stored Pulse licenses.
/// </summary>
public static class InstanceLicenseRollup
{
    /// <summary>The empty-instance verdict: no license counts at all ("unlicensed", count 0).</summary>
    public static readonly Verdict Unlicensed = new(Validity: null, DaysUntilExpiry: null, DaysUntilGraceEnd: null, Count: 0);

    /// <summary>
    ///     Rolls an instance's stored licenses up to one verdict.
    /// 
    ///     Bucket order (first match wins). Cancelled licenses are excluded from the bucket decision and from
    ///     <see cref="Verdict.Count" />:
    ///       1. no license at all → unlicensed, count 0;
    ///       2. all licenses cancelled → inactive, count 0;
    ///       3. a current license exists → active, with the days until the soonest expiry;
    ///       4. an expired license exists → expired or grace, evaluated on the most recently expired one;
    ///       5. otherwise → notYetEffective.
    /// </summary>
    public static Verdict For(IEnumerable<License>? licenses, DateTime utcNow)
    {
        if (licenses is null)
        {
            return Unlicensed;
        }

        // Materialised once so the later filters do not enumerate a lazy source several times.
        var all = licenses as IReadOnlyCollection<License> ?? licenses.ToList();
        if (all.Count == 0)
        {
            return Unlicensed;
        }

        // Cancelled licences drop out of every later bucket and out of Count, so a mix of
        // cancelled and current licences reports only the current ones.
        var nonCancelled = all.Where(l => l.Status != LicenseStatus.Cancelled).ToList();
        if (nonCancelled.Count == 0)
        {
            return new Verdict(Validity: "inactive", DaysUntilExpiry: null, DaysUntilGraceEnd: null, 0);
        }

        // A bound that is missing is open on that side, so a licence with neither date is always
        // current.
        var current = nonCancelled
            .Where(l => (!l.ExpiryDate.HasValue || l.ExpiryDate.Value > utcNow) &&
                        (!l.EffectiveDate.HasValue || l.EffectiveDate.Value <= utcNow))
            .ToList();

        if (current.Count > 0)
        {
            // Licences without an expiry are skipped when picking the soonest one; if every
            // current licence is open-ended, DaysUntilExpiry stays null.
            var soonestExpiry = current
                .Where(l => l.ExpiryDate.HasValue)
                .OrderBy(l => l.ExpiryDate!.Value)
                .FirstOrDefault();
            return new Verdict(
                Validity: "active",
                DaysUntilExpiry: soonestExpiry is null ? null : DaysUntil(soonestExpiry.ExpiryDate!.Value, utcNow),
                DaysUntilGraceEnd: null,
                nonCancelled.Count);
        }

        // The latest expiry decides: a licence that ended yesterday and is still in grace wins
        // over one that ended last year.
        var expiredWithNothingElse = nonCancelled
            .Where(l => l.ExpiryDate.HasValue && l.ExpiryDate.Value <= utcNow)
            .OrderByDescending(l => l.ExpiryDate!.Value)
            .FirstOrDefault();
        if (expiredWithNothingElse is not null)
        {
            var validity = LicenseValidity.Evaluate(
                expiredWithNothingElse.EffectiveDate,
                expiredWithNothingElse.ExpiryDate,
                expiredWithNothingElse.GracePeriod,
                utcNow);

            // Every state other than Grace, as returned by the shared evaluator, is reported as
            // expired.
            return validity.State != LicenseValidityState.ExpiredGrace
                ? new Verdict("expired", validity.DaysUntilExpiry, DaysUntilGraceEnd: null, nonCancelled.Count)
                : new Verdict("grace", validity.DaysUntilExpiry, validity.DaysUntilGraceEnd, nonCancelled.Count);
        }

        // Nothing current and nothing expired (all future-dated): the resolver's NotYetEffective bucket.
        return new Verdict(Validity: "notYetEffective", DaysUntilExpiry: null, DaysUntilGraceEnd: null, nonCancelled.Count);
    }

    private static int DaysUntil(DateTime when, DateTime utcNow)
    {
        // Rounds up, so any part of a day counts as a whole one: 1.2 days left gives 2, and 0.1
        // gives 1.
        return (int)Math.Ceiling((when - utcNow).TotalDays);
    }

    public readonly record struct Verdict(
        string? Validity,
        int? DaysUntilExpiry,
        int? DaysUntilGraceEnd,
        int Count);
}
