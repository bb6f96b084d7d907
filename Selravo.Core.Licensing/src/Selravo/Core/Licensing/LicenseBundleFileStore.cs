using System.Text.Json;
using Microsoft.Extensions.Logging;
using Selravo.Portal.Shared.Notifications;

namespace Selravo.Core.Licensing;

/// <summary>
/// Keeps the component's licenses on disk as a license bundle (<see cref="LicenseBundleReader.BundleFileName"/>
/// in the data directory), so they are held again after a restart without a Portal connection. What
/// is loaded is verified like any other bundle; a bundle that fails verification loads nothing.
/// </summary>
public sealed class LicenseBundleFileStore
{
    private readonly string _file;
    private readonly string _component;
    private readonly string? _serial;
    private readonly ILicenseVerifier _verifier;
    private readonly ILogger _logger;
    private readonly object _gate = new();

    /// <param name="dataPath">The component's data directory.</param>
    /// <param name="component">The component, stamped on the bundle as its instance type.</param>
    /// <param name="serial">This instance's serial: the bundle is written for it, and only a bundle for it is loaded.</param>
    /// <param name="verifier">Verifies the stored licenses on load.</param>
    /// <param name="logger">Where the outcome is logged.</param>
    public LicenseBundleFileStore(string dataPath, string component, string? serial, ILicenseVerifier verifier, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataPath);
        ArgumentException.ThrowIfNullOrEmpty(component);

        _file = Path.Combine(dataPath, LicenseBundleReader.BundleFileName);
        _component = component;
        _serial = serial;
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Applies the stored licenses to <paramref name="cache"/>; returns how many.</summary>
    public int Load(ILicenseCache cache)
    {
        ArgumentNullException.ThrowIfNull(cache);

        byte[] bytes;
        lock (_gate)
        {
            if (!File.Exists(_file))
                return 0;

            bytes = File.ReadAllBytes(_file);
        }

        var read = LicenseBundleReader.Read(bytes);
        if (!read.IsValid || read.Envelope is not { } envelope)
        {
            if (read.Failure != LicenseBundleFailure.BundleMissing)
                _logger.LogWarning("{Component} stored license bundle {File} is not readable: {Error}", _component, _file, read.Error);
            return 0;
        }

        if (!string.Equals(envelope.InstanceId, _serial, StringComparison.Ordinal))
        {
            _logger.LogWarning("{Component} stored license bundle {File} is for instance '{Stored}', not this instance '{Serial}'; it is not loaded",
                _component, _file, envelope.InstanceId, _serial);
            return 0;
        }

        var verified = LicenseBundleReader.Verify(envelope, _verifier);
        if (!verified.IsValid)
        {
            _logger.LogWarning("{Component} stored license bundle {File} failed verification ({Offending}): {Error}",
                _component, _file, verified.OffendingFile, verified.Error);
            return 0;
        }

        foreach (var license in verified.Licenses)
            cache.Apply(license.License, license.Jwt, license.IssuedAtUnix, ChangeType.Created);

        _logger.LogInformation("{Component} loaded {Count} stored license(s) from {File}", _component, verified.Licenses.Count, _file);
        return verified.Licenses.Count;
    }

    /// <summary>Writes every license in <paramref name="cache"/> that came with a token.</summary>
    public void Save(ILicenseCache cache, DateTime generatedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(cache);

        var entries = cache.AllJwts
            .Where(kv => !string.IsNullOrEmpty(kv.Value))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => (LicenseBundleEntry?)new LicenseBundleEntry(kv.Key, kv.Key + ".jwt", kv.Value))
            .ToList();

        var envelope = new LicenseBundleEnvelope(_serial, _component, generatedAtUtc, entries);

        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                var temp = _file + ".tmp";
                File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(envelope));
                File.Move(temp, _file, overwrite: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("{Component} could not write license bundle {File}: {Error}", _component, _file, ex.Message);
        }
    }
}
