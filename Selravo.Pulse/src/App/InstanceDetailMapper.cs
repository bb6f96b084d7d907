/*
 * Builds the payloads for an instance's detail page from domain objects. ToDetailDto copies the
 * instance's fields and turns each relationship into a row seen from that instance. It also turns
 * each license into a row with a validity state, day counts and entitlements sorted by metric
 * name. Related instances are labelled from a map the caller supplies, so a missing id simply
 * yields a null label.
 */
using Selravo.Portal.Shared;

using System;
using System.Collections.Generic;
using System.Linq;
using Selravo.Core.Licensing;
using Selravo.Pulse.Domain.Instances;
using Selravo.Pulse.Domain.Licenses;

namespace Selravo.Pulse.App;

public static class InstanceDetailMapper
{
	public static UiInstanceChanged ToInstanceChanged(Instance instance)
		=> new(instance.InstanceId, instance.Label, instance.InstanceType, instance.Status, instance.OrganizationId, instance.CreatedAt, instance.UpdatedAt, LocalInstanceId.IsLocal(instance.Id));

	public static InstanceDetailDto ToDetailDto(
		Instance instance,
		IEnumerable<InstanceRelationship> relationships,
		IEnumerable<License> licenses,
		IReadOnlyDictionary<string, string?> labelByInstanceId)
	{
		var rels = relationships.Select(r => ToRelationshipRow(r, instance.InstanceId, labelByInstanceId)).ToList();
		// Each license calls DateTime.UtcNow separately, so rows built across a clock tick may use
		// slightly different reference times.
		var lics = licenses.Select(ToLicenseRow).ToList();
		return new InstanceDetailDto(instance.InstanceId, instance.Label, instance.InstanceType, instance.Status, instance.OrganizationId, instance.CreatedAt, instance.UpdatedAt, LocalInstanceId.IsLocal(instance.Id), rels, lics);
	}

	public static InstanceRelationshipRow ToRelationshipRow(
		InstanceRelationship relationship,
		string subjectInstanceId,
		IReadOnlyDictionary<string, string?> labelByInstanceId)
	{
		// A relationship that names the subject as neither source nor target still falls through
		// to "target", with its source reported as the other instance.
		var outgoing = relationship.SourceInstanceId == subjectInstanceId;
		var direction = outgoing ? "source" : "target";
		var otherId = outgoing ? relationship.TargetInstanceId : relationship.SourceInstanceId;
		var label = labelByInstanceId.TryGetValue(otherId, out var l) ? l : null;
		return new InstanceRelationshipRow(direction, otherId, label, relationship.RelationshipType);
	}

	/// <summary>
	/// Tests or callers needing stable day counts should use the overload that takes an explicit
	/// time.
	/// </summary>
	public static InstanceLicenseRow ToLicenseRow(License license) => ToLicenseRow(license, DateTime.UtcNow);

	public static InstanceLicenseRow ToLicenseRow(License license, DateTime utcNow)
	{
		// Ordinal key ordering gives a stable entitlement order, independent of culture.
		var entitlements = license.Metrics
			.OrderBy(kv => kv.Key, StringComparer.Ordinal)
			.Select(kv => ToEntitlementRow(kv.Key, kv.Value))
			.ToList();
		var validity = LicenseValidity.Evaluate(license.EffectiveDate, license.ExpiryDate, license.GracePeriod, utcNow);
		return new InstanceLicenseRow(
			license.Id,
			license.LicenseType,
			ToValidityState(license, validity.State),
			validity.DaysUntilExpiry,
			validity.DaysUntilGraceEnd,
			license.EffectiveDate,
			license.ExpiryDate,
			license.GracePeriod,
			entitlements,
			license.Jwt);
	}

	static string ToValidityState(License license, LicenseValidityState state)
	{
		// Status is the durable render source: a persisted-inactive row stays "inactive".
		// Post-expiry/post-grace transitions are driven by the evaluator instead, since those
		// never update Status (they're computed at read time).
		if (license.Status == 2)
			return "inactive";

		// Any state not listed, including ones added later, renders as "expired".
		return state switch
		{
			LicenseValidityState.NotYetEffective => "notYetEffective",
			LicenseValidityState.Active => "active",
			LicenseValidityState.ExpiredGrace => "grace",
			_ => "expired"
		};
	}

	/// <summary>
	/// A negative limit marks the metric unlimited, and a null window marks a static count rather
	/// than a windowed rate.
	/// </summary>
	public static LicenseEntitlementRow ToEntitlementRow(string metric, Metric value)
		=> new(
			metric,
			value.Limit,
			value.Limit < 0,
			value.Window,
			!value.Window.HasValue,
			value.Policy,
			PolicyLabel(value.Policy));

	/// <summary>
	/// Unknown values fall back to the number itself, so 99 becomes "99" instead of failing.
	/// </summary>
	public static string PolicyLabel(int policy)
		=> Enum.IsDefined(typeof(EnforcementPolicy), policy)
			? ((EnforcementPolicy)policy).ToString()
			: policy.ToString();
}
