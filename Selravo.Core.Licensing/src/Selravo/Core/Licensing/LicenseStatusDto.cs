using System;
using System.Collections.Generic;

namespace Selravo.Core.Licensing
{
	/// <summary>
	/// The license status a component exposes on its diagnostics surface, and the <c>data</c> payload
	/// an operator portal pulls from each component.
	/// <para>
	/// Every component — both <c>9.api</c> and the future <c>9.license.manager</c> — emits this shape
	/// from its own local license state, so a portal aggregates one consistent shape per component and
	/// can roll license health up across the deployment. It is the shared wire contract firstly the control
	/// plane (ADR-0011) and the eventual operator-portal pull interface.
	/// </para>
	/// </summary>
	public sealed record LicenseStatusDto(
		bool Licensed,
		bool Expired,
		DateTime? ExpiredOn,
		string? InstanceId,
		int? LicenseType,
		DateTime? EffectiveDate,
		DateTime? ExpiryDate,
		IReadOnlyList<LicenseEntitlementDto> Entitlements,
		LicenseDefaultTierDto? DefaultTier = null,
		LapsedLicenseDto? Lapsed = null
	);

	/// <summary>
	/// The most recently expiring license a component no longer runs under: its entitlements and the end
	/// of its grace window.
	/// </summary>
	public sealed record LapsedLicenseDto(
		IReadOnlyList<LicenseEntitlementDto> Entitlements,
		DateTime? GraceEndedAtUtc
	);
}
