using System;
using System.Collections.Generic;
using System.Linq;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Metrics;

namespace Selravo.Core.Licensing
{
	/// <summary>
	/// Builds a component's <see cref="LicenseStatusDto"/> from its runtime
	/// <see cref="ILicenseCache"/> — the <em>effective</em> license it is running under after folding its
	/// (<c>expired</c>) instance licenses against the always-valid <c>default</c> tier. Kept apart from
	/// those runtime types so they stay free of the serialisation shape (the separation the
	/// <c>*Mapper</c> convention makes).
	/// <para>
	/// This is the single source of the <c>data</c> payload a component topic renders
	/// (<see cref="Core.Licensing.LicenseStatusDto"/> — <c>Licensed</c>, <c>Expired</c>, <c>ExpiredOn</c>,
	/// <c>InstanceId</c>, the effective type and validity window, and the entitlement list). It is a pure
	/// projection — no I/O — so it is cheap for the portal to pull or later re-publish on a change.
	/// </para>
	/// </summary>
	public static class LicenseStatusMapper
	{
		/// <summary>The name the always-valid default tier is reported under.</summary>
		private const string DefaultTierName = "Default";

		/// <summary>
		/// Project a component's effective license state into the wire shape.
		/// </summary>
		/// <param name="cache">The component's license cache.</param>
		/// <param name="component">
		/// The component asked for (<c>"api"</c> / <c>"lm"</c> / - when it can estimate usage — <c>"d6"</c>),
		/// used to resolve each entitlement's <see cref="MetricUnit"/> from the shared descriptor.
		/// </param>
		/// <param name="consumption">
		/// The component's measured <c>license:consumption</c> values keyed by metric name (see
		/// <see cref="LicenseTelemetryMapper.BuildConsumption"/>), or <see langword="null"/>. When supplied, each
		/// entitlement carries its <c>Consumption</c> — measured consumption the ceiling-comparison
		/// visualisation overlays against <c>Limit</c>.
		/// </param>
		/// <param name="defaults">
		/// The always-valid <c>default</c> tier — the monitoring-only floor every component falls back to with
		/// no usable license. When it exists it is mapped into <see cref="LicenseStatusDto.DefaultTier"/>.
		/// </param>
		/// <returns>
		/// A licensed status carrying the effective license's entitlements, or an unlicensed status carrying
		/// the default tier and, when expired licenses are held, the latest-expiring one as
		/// <see cref="LicenseStatusDto.Lapsed"/>.
		/// </returns>
		public static LicenseStatusDto Map(ILicenseCache cache, string component, IReadOnlyDictionary<string, double>? consumption = null, LicenseDefaults? defaults = null)
		{
			// Effective is read once; a null value is the only path into the unlicensed branch,
			// and a non-null one is reported as licensed without checking its dates here.
			var license = cache.Effective;

			if (license is null)
			{
				var bin = cache.All;

				// The default tier is mapped before the empty check so that both unlicensed
				// results carry the same fallback, including when no license is held at all.
				LicenseDefaultTierDto? fallback = MapDefaultTier(defaults, consumption, component);

				// With no held licenses there is nothing lapsed to report, so Expired is false and
				// ExpiredOn stays null.
				if (bin is null || bin.Count <= 0)
						return Unlicensed( false, null, fallback
						, null
						) ;

				// Latest expiry among licenses that have one; if none have an expiry date,
				// DefaultIfEmpty makes this default(DateTime) rather than throwing on an empty
				// Max.
				var expired = bin.Where(l => l.ExpiryDate.HasValue).Select(l => l.ExpiryDate!.Value).DefaultIfEmpty().Max();

				// A license with no expiry sorts as DateTime.MaxValue, so it wins over any dated
				// one; bin is non-empty here, so First cannot throw.
				var license1 = bin.OrderByDescending(l => l.ExpiryDate ?? DateTime.MaxValue).First();

				var entitlements = MapEntitlements(license1.Metrics, consumption, component);

				// Grace end is expiry plus the grace days, with a missing or non-positive grace
				// counting as zero, e.g. expiry 1 March with 14 days gives 15 March. No expiry
				// gives no grace end.
				var endAtUtc = license1.ExpiryDate.HasValue
					? license1.ExpiryDate.Value.AddDays(license1.GracePeriod.HasValue && license1.GracePeriod.Value > 0 ? license1.GracePeriod.Value : 0)
					: (DateTime?)null;

				var lapsed = new LapsedLicenseDto(entitlements, endAtUtc);

				return Unlicensed( true, expired, fallback, lapsed);
			}

			return new LicenseStatusDto(
				Licensed    : true,
				Expired     : false,
				ExpiredOn   : null,
				InstanceId  : license.Value.InstanceId,
				LicenseType : license.Value.LicenseType,
				EffectiveDate : license.Value.EffectiveDate,
				ExpiryDate  : license.Value.ExpiryDate,
				MapEntitlements(license.Value.Metrics, consumption, component)
			);
		}

		/// <summary>The always-valid <c>default</c> tier as its wire shape, or <see langword="null"/> when none exists.</summary>
		private static LicenseDefaultTierDto? MapDefaultTier(LicenseDefaults? defaults, IReadOnlyDictionary<string, double>? consumption, string component)
		{
			if (defaults == null || !defaults.Exists)
				return null;

			// The clock is read here, so the InGrace flag reflects the moment of mapping rather
			// than the moment the defaults were loaded.
			var utcNow = DateTime.UtcNow;

			return new LicenseDefaultTierDto(
				Name         : DefaultTierName,
				GraceEndsAtUtc: defaults.GraceEndsAtUtc,
				InGrace      : defaults.IsInGrace(utcNow),
				Entitlements : MapEntitlements(defaults.Metrics, consumption, component));
		}

		private static IReadOnlyList<LicenseEntitlementDto> MapEntitlements(IReadOnlyDictionary<string, MetricDto>? metrics, IReadOnlyDictionary<string, double>? consumption, string component)
		{
			// A null metric map yields an empty list rather than null, so the DTO's Entitlements
			// is never null.
			if (metrics is not null)
				return metrics
					.OrderBy(kv => kv.Key, StringComparer.Ordinal)
					.Select(kv => { var (name, dto) = kv; return new LicenseEntitlementDto(name, dto.Limit!.GetValueOrDefault(), consumption is not null ? EntitlementUsage.Of(ComponentMetrics.DescriptorFor(component,kv.Key),consumption) : null );})
					.ToArray();

			return Array.Empty<LicenseEntitlementDto>();
		}

		private static LicenseStatusDto Unlicensed(bool expired, DateTime? expiredOn, LicenseDefaultTierDto? defaultTier, LapsedLicenseDto? lapsed = null)
			=> new(false, expired, expiredOn, null, null, null, null, Array.Empty<LicenseEntitlementDto>(),defaultTier,lapsed  );
	}
}
