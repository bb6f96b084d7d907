using System;

namespace Selravo.Core.Licensing
{
	/// <summary>Where in the validity window a license is right now.</summary>
	public enum LicenseValidityState
	{
		/// <summary>In effect — past its <c>Effective</c> date (or it has none) and before expiry.</summary>
		Active,
		/// <summary><c>Effective</c> is set and still ahead — the license is valid but not yet in effect.</summary>
		NotYetEffective,
		/// <summary>Past <c>Expiry</c>, but within the grace window (<c>Expiry</c> + <c>GracePeriod</c>).</summary>
		ExpiredGrace,
		/// <summary>Past the end of the grace window.</summary>
		Expired,
	}

	/// <summary>The outcome of <see cref="LicenseValidity.Evaluate"/>: the state and the whole days left until expiry and grace end.</summary>
	public readonly record struct LicenseValidityResult(LicenseValidityState State, int? DaysUntilExpiry, int? DaysUntilGraceEnd);

	/// <summary>
	/// Where a license sits in its validity window right now, by the effective dates a license carries
	/// (BE/FE "Start Date"/"End Date"): <c>Effective</c> (when it takes effect), <c>Expiry</c> (when it
	/// ends), and <c>GracePeriod</c> (the days after expiry during which it still applies). Pure
	/// function over the clock — the caller supplies <c>utcNow</c>.
	/// </summary>
	public static class LicenseValidity
	{
		/// <summary>Expiry-awareness window in calendar days (ADR-0017).</summary>
		public const int ExpiringSoonDays = 30;

		/// <summary>
		/// Evaluate a validity window against <paramref name="utcNow"/>. Whole days until expiry / grace end
		/// are given whenever the respective end is known; a partial day rounds up to the next whole day.
		/// </summary>
		public static LicenseValidityResult Evaluate(DateTime? effectiveDate, DateTime? expiryDate, int gracePeriodDays, DateTime utcNow)
		{
			// A negative grace is treated as zero, so the grace end is never earlier than the
			// expiry.
			var grace = gracePeriodDays > 0 ? gracePeriodDays : 0;

			// Both day counts are computed before the state checks, so every state carries them
			// whenever an expiry exists, including negative counts once a date has passed.
			int? DaysUntilExpiry  = expiryDate is not null ? WholeDaysUntil(expiryDate.Value, utcNow) : null;
			var graceEnd = expiryDate is not null ? expiryDate.Value.AddDays(grace) : (DateTime?) null;
			int? DaysUntilGraceEnd =  graceEnd is not null ? WholeDaysUntil(graceEnd.Value,  utcNow) : null;

			// Not-yet-effective is checked first, so a license whose expiry is already past but
			// whose start date is still ahead reports NotYetEffective, not Expired.
			if (effectiveDate is not null && utcNow < effectiveDate.Value)
				return new(LicenseValidityState.NotYetEffective, DaysUntilExpiry, DaysUntilGraceEnd);

			// No expiry date means the license never expires once it is effective.
			if (expiryDate is null || utcNow < expiryDate.Value)
				return new(LicenseValidityState.Active, DaysUntilExpiry, DaysUntilGraceEnd);

			// Expiry is non-null here, so graceEnd is non-null too. With zero grace, graceEnd
			// equals the expiry and this check fails, so the license goes straight to Expired.
			if (utcNow < graceEnd!.Value)
				return new(LicenseValidityState.ExpiredGrace, DaysUntilExpiry, DaysUntilGraceEnd);

			// utcNow is at or past the grace end; the boundary instant itself counts as expired.
			return new LicenseValidityResult(LicenseValidityState.Expired, DaysUntilExpiry, DaysUntilGraceEnd);
		}
		/// <summary>Calendar days from <paramref name="utcNow"/> to <paramref name="when"/> — a fractional day rounds up (ceiling), never down ("you are not 15 days from Y, you are 16").</summary>
		private static int WholeDaysUntil(DateTime when, DateTime utcNow)
			=> (int)Math.Ceiling((when - utcNow).TotalDays);
	}
}
