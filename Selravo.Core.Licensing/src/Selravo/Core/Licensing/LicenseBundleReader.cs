/*
 * Read turns raw bytes into a LicenseBundleEnvelope without checking any signature: it refuses
 * empty or oversized input, then looks at the first four bytes to decide between a zip archive and
 * bare JSON. ReadArchive applies the entry-count, expanded-size and per-entry limits before
 * passing the envelope's bytes to Decode, which checks only that the JSON has a license list.
 * Verify is a separate step that callers run on the envelope Read returned. It passes each token
 * to the ILicenseVerifier along with the envelope's instance id and type. All members are static
 * and share no state.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Selravo.Core.Licensing;

/// <summary>
/// Reads a license bundle - the <see cref="BundleFileName"/> envelope, bare or inside a zip archive -
/// and verifies every license it holds.
/// </summary>
public static class LicenseBundleReader
{
    /// <summary>The envelope's file name, on disk and inside an archive.</summary>
    public const string BundleFileName = "timebase-licenses.json";

    /// <summary>
    /// Decodes the envelope's shape, without verifying any signature (§12.10.1 step 2).
    /// </summary>
    public static LicenseBundleReadResult Read(byte[]? bundle, LicenseBundleLimits? limits = null)
    {
        // A null limits falls back to the defaults, so callers such as the file store can pass
        // none.
        limits ??= LicenseBundleLimits.Default;

        // Empty input is reported as missing, not malformed; the file store relies on this to stay
        // silent when no bundle exists.
        if (bundle is null || bundle.Length == 0)
            return LicenseBundleReadResult.Failed(LicenseBundleFailure.BundleMissing, "The license file is empty.");

        // The raw size is checked first, so oversized input is refused before any archive is
        // opened or JSON is parsed.
        if (bundle.Length > limits.MaxArchiveBytes)
            return LicenseBundleReadResult.Failed(LicenseBundleFailure.BundleMalformed,
                $"The license file exceeds the {limits.MaxArchiveBytes}-byte limit.");

        // A zip archive opens with the local file header signature "PK\x03\x04".
        return bundle.Length >= 4 && bundle[0] == 0x50 && bundle[1] == 0x4B && bundle[2] == 0x03 && bundle[3] == 0x04
            ? ReadArchive(bundle, limits)
            : Decode(bundle, BundleFileName);
    }

    private static LicenseBundleReadResult ReadArchive(byte[] bundle, LicenseBundleLimits limits)
    {
        try
        {
            using var archive = new ZipArchive(new MemoryStream(bundle, writable: false), ZipArchiveMode.Read);

            // The entry count and the summed declared lengths are checked before any entry is
            // opened. Declared lengths can be wrong, which is why the read below is bounded again.
            if (archive.Entries.Count > limits.MaxEntries)
                return LicenseBundleReadResult.Failed(LicenseBundleFailure.BundleMalformed,
                    $"The license archive holds more than {limits.MaxEntries} entries.");

            if (archive.Entries.Sum(e => e.Length) > limits.MaxExpandedBytes)
                return LicenseBundleReadResult.Failed(LicenseBundleFailure.BundleMalformed,
                    $"The license archive expands past {limits.MaxExpandedBytes} bytes.");

            // The match is on Name, the last path segment, ignoring case, so the envelope is found
            // inside a subfolder too; when several entries match, the first one wins.
            var entry = archive.Entries.FirstOrDefault(e => string.Equals(e.Name, BundleFileName, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
                return LicenseBundleReadResult.Failed(LicenseBundleFailure.BundleMalformed,
                    $"The license archive holds no {BundleFileName}.");

            if (entry.Length > limits.MaxEntryBytes)
                return LicenseBundleReadResult.Failed(LicenseBundleFailure.BundleMalformed,
                    $"The entry exceeds the {limits.MaxEntryBytes}-byte limit.", entry.FullName);

            // The declared length is not trusted: at most one byte past the limit is read.
            using var stream = entry.Open();
            // The buffer is one byte larger than the limit, so filling it proves the entry is too
            // long. For example, with a limit of 100, a 150-byte entry stops after 101 bytes and
            // is refused.
            var buffer = new byte[limits.MaxEntryBytes + 1];
            var read = 0;
            int n;
            while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0)
                read += n;

            if (read > limits.MaxEntryBytes)
                return LicenseBundleReadResult.Failed(LicenseBundleFailure.BundleMalformed,
                    $"The entry exceeds the {limits.MaxEntryBytes}-byte limit.", entry.FullName);

            // Only the bytes actually read are copied, so unused buffer space never reaches the
            // parser; the entry's full path names the file in any decode error.
            return Decode(buffer.AsSpan(0, read).ToArray(), entry.FullName);
        }
        catch (InvalidDataException ex)
        {
            // Only InvalidDataException, which ZipArchive raises for a corrupt archive, becomes a
            // failed result; other exceptions reach the caller.
            return LicenseBundleReadResult.Failed(LicenseBundleFailure.BundleMalformed,
                $"The license archive cannot be opened: {ex.Message}");
        }
    }

    private static LicenseBundleReadResult Decode(byte[] json, string fileName)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<LicenseBundleEnvelope>(json);
            // A JSON null or an absent Licenses list fails, while an empty list succeeds.
            if (envelope?.Licenses is null)
                return LicenseBundleReadResult.Failed(LicenseBundleFailure.BundleMalformed,
                    "The license file holds no license list.", fileName);

            return LicenseBundleReadResult.Succeeded(envelope);
        }
        catch (JsonException ex)
        {
            return LicenseBundleReadResult.Failed(LicenseBundleFailure.BundleMalformed,
                $"The license file is not a license bundle: {ex.Message}", fileName);
        }
    }

    /// <summary>
    /// Verifies the signature of every license in <paramref name="envelope"/> for the instance it
    /// names (§12.10.1 step 3). One failing entry fails the whole bundle: no partial merge.
    /// </summary>
    public static LicenseBundleVerifyResult Verify(LicenseBundleEnvelope envelope, ILicenseVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(verifier);

        // A null list is treated as empty, so such an envelope verifies as a success holding zero
        // licenses.
        var entries = envelope.Licenses ?? [];
        var verified = new List<VerifiedBundleLicense>(entries.Count);

        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // A failure is reported under the entry's file name, else its id, else its position,
            // such as licenses[2].
            var file = entry?.FileName ?? entry?.Id ?? $"licenses[{i}]";

            if (entry is null || string.IsNullOrWhiteSpace(entry.Jwt))
                return LicenseBundleVerifyResult.Failed(file, "The entry carries no license token.");

            // A missing instance id or type is passed as an empty string, so the license must have
            // been issued to that exact value.
            var result = verifier.Verify(entry.Jwt, envelope.InstanceId ?? "", envelope.InstanceType ?? "");
            if (!result.IsValid || result.License is not { } license)
                return LicenseBundleVerifyResult.Failed(file, result.Error ?? "The license could not be verified.");

            // A token without an issue-time claim is recorded with 0.
            verified.Add(new VerifiedBundleLicense(license, entry.Jwt, result.IssuedAtUnix.GetValueOrDefault()));
        }

        // Reached only when every entry has verified; the list keeps the envelope's order.
        return LicenseBundleVerifyResult.Succeeded(verified);
    }
}
