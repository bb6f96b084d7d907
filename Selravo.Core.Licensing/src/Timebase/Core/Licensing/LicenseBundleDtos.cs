using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Selravo.Portal.Shared.Licenses;

namespace Selravo.Core.Licensing;

/// <summary>Wire shape of <c>timebase-licenses.json</c> — the license bundle (§12.11.1).</summary>
public sealed record LicenseBundleEnvelope(
    [property: JsonPropertyName("instanceId")] string? InstanceId,
    [property: JsonPropertyName("instanceType")] string? InstanceType,
    [property: JsonPropertyName("generatedAt")] DateTime? GeneratedAt,
    [property: JsonPropertyName("licenses")] IReadOnlyList<LicenseBundleEntry?>? Licenses);

/// <summary>One license JWT inside the bundle envelope.</summary>
public sealed record LicenseBundleEntry(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("fileName")] string? FileName,
    [property: JsonPropertyName("jwt")] string? Jwt);

/// <summary>
/// Outcome of reading and decoding the bundle envelope without verifying any signatures
/// (§12.10.1 step 2 — format and shape validity).
/// </summary>
/// <param name="IsValid">Whether the file is present, an object, and decoded to a <see cref="LicenseBundleEnvelope"/>.</param>
/// <param name="Envelope">The decoded envelope; null when invalid or absent.</param>
/// <param name="Failure">The failure category; <see cref="LicenseBundleFailure.None"/> when valid.</param>
/// <param name="Error">Diagnostic detail when invalid.</param>
/// <param name="OffendingFile">For <see cref="LicenseBundleFailure.BundleMalformed"/> only, the file that failed to decode.</param>
public readonly record struct LicenseBundleReadResult(
    bool IsValid,
    LicenseBundleEnvelope? Envelope,
    LicenseBundleFailure Failure,
    string? Error,
    string? OffendingFile)
{
    /// <summary>Builds a successful read result.</summary>
    public static LicenseBundleReadResult Succeeded(LicenseBundleEnvelope envelope) =>
        new(true, envelope, LicenseBundleFailure.None, null, null);

    /// <summary>Builds a failed read result.</summary>
    public static LicenseBundleReadResult Failed(
        LicenseBundleFailure failure,
        string error,
        string? offendingFile = null) =>
        new(false, null, failure, error, offendingFile);
}

/// <summary>
/// A license JWT that was signature-verified and chain-validated, together with the payload
/// fields the merge, group-revocation, and decommission rules key on.
/// </summary>
/// <param name="License">The decoded license payload.</param>
/// <param name="Jwt">The original serialized JWT — retained verbatim for the live license store and
/// for <c>keyProvenance.licenseJws</c> (§12.11.4).</param>
/// <param name="IssuedAtUnix">The JWT <c>iat</c> claim in Unix seconds — the freshness key under the
/// §12.11.3 revocation-merge rule.</param>
public sealed record VerifiedBundleLicense(LicenseDto License, string Jwt, long IssuedAtUnix);

/// <summary>
/// Outcome of signature-verifying every bundled license (§12.10.1 step 3).
/// </summary>
/// <param name="IsValid">False when any entry failed signature or chain verification — the whole
/// file is then malformed (D3: no partial merge).</param>
/// <param name="Licenses">The verified licenses in bundle order; empty when invalid.</param>
/// <param name="Error">Diagnostic detail when invalid.</param>
/// <param name="OffendingFile">The bundle entry file (or envelope) that failed verification when invalid.</param>
public readonly record struct LicenseBundleVerifyResult(
    bool IsValid,
    IReadOnlyList<VerifiedBundleLicense> Licenses,
    string? Error,
    string? OffendingFile)
{
    /// <summary>Builds a successful verification result.</summary>
    public static LicenseBundleVerifyResult Succeeded(IReadOnlyList<VerifiedBundleLicense> licenses) =>
        new(true, licenses, null, null);

    /// <summary>Builds a failed verification result.</summary>
    public static LicenseBundleVerifyResult Failed(string offendingFile, string error) =>
        new(false, Array.Empty<VerifiedBundleLicense>(), error, offendingFile);
}
