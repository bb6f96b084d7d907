namespace Selravo.Historian.Application.Licensing;

using Selravo.Core.Domain.Abstractions;

/// <summary>
/// Application-layer license-state access for Historian egress endpoints.
/// Resolved from DI inside query / storage handlers; never injected into
/// domain or storage types.
///
/// Per ROADMAP §17.14 Workstream A: replaces the prior `static readonly
/// bool LicenseTemporarilyLapsed` constant in `Telemetry.cs` with a
/// per-request HttpContext-backed lookup. The Application-layer Models
/// (`TVQResponseModel` etc.) read `IsLapsed` at construction time so they
/// don't take a dependency on URLHelper / IHttpContextAccessor.
///
/// The two members serve distinct call-sites and have different semantics —
/// see the property-level comment on <see cref="IsLapsed"/> for the
/// strict distinction. Folding them into one is a TDD-rule violation: a
/// single member cannot have one caller's "return false on bad input"
/// requirement and another's "return true on bad input" requirement
/// without satisfying neither.
/// </summary>
internal interface IHistorianLicenseGate
{
    /// <summary>
    /// True if the lapsed-license banner and `IsLapsed` flag on response
    /// payloads should be active on the request the resolved scope is
    /// currently serving.
    ///
    /// TRUE-ON-LAPSED: <see cref="HttpLicenseGate"/> returns <see langword="true"/>
    /// whenever the cached license is in <see cref="Selravo.Core.Licensing.LicenseState.Lapsed"/> —
    /// `IsLapsed` defaults to true whenever ANY input is bad (request scope
    /// missing, `IHostEnvironment` unresolvable, dataset path empty, cache
    /// returns not-OK). The whole point of this surface is "the dataset on
    /// disk no longer has a valid license; surface the banner"; a degraded
    /// host state then degrades toward shown-banner, not hidden-banner.
    /// Mirrors the legacy `static readonly bool LicenseTemporarilyLapsed`
    /// constant in `Telemetry.cs` which was hardcoded `true`. Contrast
    /// with <see cref="CheckEgress"/> below, which has the opposite default.
    /// </summary>
    bool IsLapsed { get; }
    /// <summary>
    /// Returns a fully-populated `Result.Failure` (with WWW-Authenticate
    /// header, X-Licensing-* headers, JSON body with `gateStatus: 402`)
    /// if the current request's license is in <see cref="Selravo.Core.Licensing.LicenseState.Lapsed"/>.
    /// Returns <see cref="Result.Success"/> otherwise — including the
    /// missing-request-scope / unresolvable-host-environment edge cases,
    /// which are NOT lapsed from the gate's perspective.
    ///
    /// FALSE-ON-MISSING: <see cref="HttpLicenseGate.CheckEgress"/> returns
    /// `Result.Success()` when its scope factory yields <see langword="null"/>
    /// (no HTTP request scope) or `IHostEnvironment` is unresolvable — both
    /// cases route to success because there's no caller to gate.
    /// </summary>
    Result CheckEgress();
}
