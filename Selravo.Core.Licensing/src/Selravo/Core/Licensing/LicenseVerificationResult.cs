/*
 * Bundles a verification outcome: a validity flag plus optional license, Unix issue time and
 * error.
 */
using Selravo.Portal.Shared.Licenses;
namespace Selravo.Core.Licensing;

public readonly record struct LicenseVerificationResult(bool IsValid, LicenseDto? License, long? IssuedAtUnix, string? Error);
