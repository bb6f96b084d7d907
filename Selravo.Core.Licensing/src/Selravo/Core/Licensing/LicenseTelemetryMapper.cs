using System;
using System.Collections.Generic;
using System.Linq;
using Selravo.Portal.Shared.Metrics;

namespace Selravo.Core.Licensing
{
	/// <summary>
	/// Builds a component's <c>license:consumption</c> payload — its measured usage keyed by metric name, each
	/// value expressed in that metric's <see cref="MetricUnit"/> the same way the entitlement <c>Limit</c> is —
	/// for the portal's ceiling-comparison visualisation.
	/// </summary>
	public static class LicenseTelemetryMapper
	{
		/// <summary>
		/// Build the <c>license:consumption</c> dictionary for every entitlement in <paramref name="metrics"/>,
		/// falling back to the default tier's entitlements when none are wired.
		/// </summary>
		/// <param name="metrics">The effective license's entitlements (metric name → <see cref="MetricDto"/>), or <see langword="null"/>.</param>
		/// <param name="component">
		/// The component asked for (<c>"api"</c> / <c>"lm"</c> / - when it can measure usage — <c>"d6"</c>),
		/// used to resolve each metric's <see cref="MetricUnit"/> from the shared descriptor.
		/// </param>
		/// <param name="measured">The component's measured consumption per metric name, or <see langword="null"/> when it only advertises the licensed ceilings.</param>
		/// <param name="defaults">The default tier whose entitlements back the ceilings when <paramref name="metrics"/> is <see langword="null"/>.</param>
		/// <returns>A freshly-built map keyed by metric name, ready to set as a telemetry field value.</returns>
		public static Dictionary<string, object?> BuildConsumption(IReadOnlyDictionary<string, MetricDto>? metrics, string component, IReadOnlyDictionary<string, double>? measured, LicenseDefaults? defaults)
		{
			var consumption = new Dictionary<string, object?>(StringComparer.Ordinal);

			// The license's own metrics take precedence; the default tier's metrics are used only
			// when the license supplies none.
			var effective = metrics ?? defaults?.Metrics;
			
			// guard fail, nothing to act, early return
			
			if (effective is null)
				return consumption;

			// Ordinal key order gives the same field order on every build. Every metric gets a key
			// even when measured is null, so the portal always sees each ceiling's name.
			foreach (var name in effective.Keys.OrderBy(k => k, StringComparer.Ordinal))
			{
				var unit = ComponentMetrics.DescriptorFor(component, name);
				// Each value is derived from the metric's descriptor and the whole measured map,
				// so it is expressed in the same unit as that metric's Limit.
				consumption[name] = EntitlementUsage.Of(unit, measured);
			}

			return consumption;
		}
	}
}
