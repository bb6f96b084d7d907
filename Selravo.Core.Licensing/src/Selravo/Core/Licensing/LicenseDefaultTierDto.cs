using MessagePack;

namespace Selravo.Core.Licensing;

/// <summary>
/// The unlicensed-default tier as a wire shape: the numbers enforcement falls back to once the
/// grace period has ended.
/// </summary>
/// <param name="Name">Name of the default tier.</param>
/// <param name="GraceEndsAtUtc">UTC instant the default grace ends, or null for a tier that does not lapse.</param>
/// <param name="InGrace">True while the grace period still applies.</param>
/// <param name="Entitlements">Entitlements in stable metric-name order.</param>
[MessagePackObject]
public sealed record LicenseDefaultTierDto(
    [property: Key(0)] string Name,
    [property: Key(1)] DateTime? GraceEndsAtUtc,
    [property: Key(2)] bool InGrace,
    [property: Key(3)] IReadOnlyList<LicenseEntitlementDto> Entitlements);
