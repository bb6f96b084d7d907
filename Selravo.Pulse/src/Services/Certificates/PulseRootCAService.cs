using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Selravo.Core.Certificates;
using Selravo.Core.Configuration;

namespace Selravo.Pulse.Services.Certificates;

/// <summary>
/// Owns Pulse's Root Certificate Authority: an RSA 4096-bit CA that signs the CSRs
/// submitted to it (<see cref="SignCertificateRequest"/>), and that clients
/// import as their trust root.
///
/// <para>The Root CA password file and the certificate load/save logic live in
/// Selravo.Core.Certificates (<see cref="SelravoCertificateStore"/>).
/// Only the CA-generation parameters and leaf-signing policy are local concerns.</para>
///
/// <para>The CA is created lazily on first use and persists across restarts.</para>
/// </summary>
public sealed class PulseRootCAService : IPulseRootCAService
{
    private const string Component = "RootCA";
    /// <summary>
    /// Leaves signed here inherit trust from this file; regenerating it issues a new CA, so earlier
    /// leaves no longer chain to the loaded root.
    /// </summary>
    private const string CaFileName = "selravo-generated-ca.pfx";
    private const int CaValidityDays = 3650; // 10 years
    /// <summary>
    /// Also the upper bound accepted by SignPulseServerCertificateRequest, which rejects values
    /// outside 1..825.
    /// </summary>
    private const int LeafValidityDays = 825; // ~2.25 years (browser/Apple ceiling for new server certs)
    private const int CaRsaKeySize = 4096;
    private const int LeafRsaKeySize = 2048;

    /// <summary>
    /// OID for the Subject Alternative Name extension (RFC 5280).
    /// </summary>
    private const string SubjectAlternativeNameOid = "2.5.29.17";

    /// <summary>Common-name prefix of every Pulse Root CA; a timestamp is appended (see GenerateRootCA).</summary>
    public const string RootCaCommonNamePrefix = "Selravo Pulse Root CA";

    /// <summary>
    /// Configuration key controlling OS-level install of the Root CA.
    /// See <see cref="SelravoCertificateStore.ReadOsTrustInstallMode"/>.
    /// </summary>
    public const string CertInstallKey = "Cert:Install";

    private readonly string _certificatesPath;
    private readonly OsTrustInstallMode _trustInstallMode;
    private readonly ILogger _logger;

    /// <summary>
    /// Written only under _lock inside EnsureInitialized; it is never reset, so once set the same
    /// CA serves the lifetime of the service.
    /// </summary>
    private X509Certificate2? _rootCA;
    private readonly object _lock = new();

    /// <summary>
    /// Called with (root, trustInstallMode) to install the Root CA; defaults to
    /// <see cref="SelravoCertificateStore.InstallForHost"/>. Tests override
    /// this to avoid the native trust-store calls.
    /// </summary>
    internal Func<X509Certificate2, OsTrustInstallMode, OsTrustInstallOutcome> InstallTrust { get; init; } =
        (root, mode) => SelravoCertificateStore.InstallForHost(root, "pulse-ca", mode);

    public PulseRootCAService(ILoggerFactory loggerFactory, IConfiguration configuration)
    {
        _logger = loggerFactory.CreateLogger<PulseRootCAService>();
        _certificatesPath = SelravoPathResolver.Resolve(
            configuration.GetValue<string>("Certificates"), "Pulse", "Certificates");
        _trustInstallMode = SelravoCertificateStore.ReadOsTrustInstallMode(configuration[CertInstallKey]);
    }

    public void EnsureInitialized()
    {
        lock (_lock)
        {
            // Later calls return here, so trust installation runs only on the call that first sets
            // the CA.
            if (_rootCA != null) return;

            var caPath = Path.Combine(_certificatesPath, CaFileName);
            var pwdPath = SelravoCertificateStore.GetPasswordFilePath(caPath);

            if (File.Exists(caPath))
            {
                try
                {
                    var pwd = SelravoCertificateStore.LoadPassword(pwdPath);
                    // PersistKeySet keeps the private key usable after load so the CA can sign;
                    // Exportable lets it be exported again.
                    _rootCA = new X509Certificate2(caPath, pwd,
                        X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    _logger.LogInformation("{Component} loaded existing Root CA: {Subject}", Component, _rootCA.Subject);
                }
                catch (Exception ex)
                {
                    // A missing or wrong password file, or a corrupt PFX, ends up here; the
                    // fallback below then generates a new CA and overwrites both files.
                    _logger.LogWarning(ex, "{Component} failed to load existing Root CA, regenerating: {Exception}", Component, ex.Message);
                }
            }

            // Generate a new one if we don't have one (or loading failed)
            if (_rootCA == null)
            {
                _rootCA = GenerateRootCA(caPath, pwdPath);
            }

            // Runs on both the load and the generate path, so a CA found on disk is offered for
            // trust on every start.
            TrustInThisProcess(_rootCA);
        }
    }

    private void TrustInThisProcess(X509Certificate2 ca)
    {
        // Install the public Root CA certificate as trusted, as far as the install mode allows.
        try
        {
            // Passes a copy built from the DER bytes only, so the installer never receives the
            // private key; the copy is disposed after the call.
            using var trustCert = X509CertificateLoader.LoadCertificate(ca.RawData);
            switch (InstallTrust(trustCert, _trustInstallMode))
            {
                case OsTrustInstallOutcome.Installed:
                    _logger.LogInformation("{Component} installed Root CA to OS trust store: {Subject}", Component, ca.Subject);
                    break;
                case OsTrustInstallOutcome.ProcessStoreOnly:
                    _logger.LogInformation(
                        "{Component} trusted Root CA for the current user; the system trust store needs root, so it was left alone. {Guidance}",
                        Component, SelravoCertificateStore.DescribeManualTrust("the Root CA (GET /api/ca, or the Certificates page)"));
                    break;
                case OsTrustInstallOutcome.AlreadyTrusted:
                    _logger.LogDebug("{Component} Root CA already trusted: {Subject}", Component, ca.Subject);
                    break;
                case OsTrustInstallOutcome.Skipped:
                    _logger.LogInformation("{Component} not installing Root CA to any trust store ({Key} is false). {Guidance}",
                        Component, CertInstallKey, SelravoCertificateStore.DescribeManualTrust("the Root CA (GET /api/ca, or the Certificates page)"));
                    break;
            }
        }
        catch (Exception ex)
        {
            // Failing to install trust is logged, not thrown, so signing still works even when the
            // host will not trust the CA.
            _logger.LogWarning(
                "{Component} failed to install Root CA to OS trust store: {Exception}. {Guidance} Set {Key} to false to stop trying.",
                Component, ex.Message, SelravoCertificateStore.DescribeManualTrust("the Root CA (GET /api/ca, or the Certificates page)"), CertInstallKey);
        }
    }

    public X509Certificate2 GetRootCA()
    {
        EnsureInitialized();
        // EnsureInitialized either sets _rootCA or throws, so it cannot be null here.
        return _rootCA!;
    }

    public byte[] GetRootCAPublicCert()
    {
        EnsureInitialized();
        // Export public certificate only (no private key)
        return _rootCA!.Export(X509ContentType.Cert);
    }

    public byte[] SignCertificateRequest(byte[] csrDer)
    {
        return Sign(csrDer, markAsPulse: false, LeafValidityDays);
    }

    public byte[] SignPulseServerCertificateRequest(byte[] csrDer, int validityDays)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(validityDays, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(validityDays, LeafValidityDays);
        return Sign(csrDer, markAsPulse: true, validityDays);
    }

    private byte[] Sign(byte[] csrDer, bool markAsPulse, int validityDays)
    {
        ArgumentNullException.ThrowIfNull(csrDer);
        EnsureInitialized();

        var ca = _rootCA!;

        // Extensions are loaded unchecked so the SAN can be read; everything that decides how the
        // leaf may be used is removed below and set by this method.
        var copiedSan = CertificateRequest.LoadSigningRequest(csrDer, HashAlgorithmName.SHA256,
            CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, signerSignaturePadding: null);
        var requestedSan = copiedSan.CertificateExtensions.FirstOrDefault(
            e => e.Oid?.Value == SubjectAlternativeNameOid);

        // The request's basic constraints, key usages and SAN are not copied verbatim: drop
        // them here, then take the SAN payload from the CSR and rebuild it on the leaf below.
        var disallowedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "2.5.29.19", "2.5.29.15", "2.5.29.37", SubjectAlternativeNameOid,
        };
        // Walks backwards so RemoveAt does not shift the indexes still to be visited.
        for (int i = copiedSan.CertificateExtensions.Count - 1; i >= 0; i--)
        {
            var ext = copiedSan.CertificateExtensions[i];
            if (disallowedExtensions.Contains(ext.Oid?.Value ?? string.Empty))
                copiedSan.CertificateExtensions.RemoveAt(i);
        }

        var sanBuilder = new SubjectAlternativeNameBuilder();
        bool requestHasSans = false;
        if (requestedSan != null)
        {
            // An invalid or unencodable DNS name is dropped rather than failing the signing;
            // IP addresses are copied as they are.
            var san = new X509SubjectAlternativeNameExtension(requestedSan.RawData, requestedSan.Critical);
            foreach (var dns in san.EnumerateDnsNames())
            {
                // A request with only invalid names gets no SAN extension unless IPs or the Pulse
                // URI add one.
                if (!CertificateNames.IsValidDnsName(dns))
                {
                    _logger.LogWarning(
                        "{Component} dropped DNS name {DnsName} from a CSR: not a valid DNS name",
                        Component, dns);
                    continue;
                }
                try
                {
                    sanBuilder.AddDnsName(dns);
                    requestHasSans = true;
                }
                catch (ArgumentException)
                {
                    _logger.LogWarning(
                        "{Component} dropped DNS name {DnsName} from a CSR: it cannot be encoded",
                        Component, dns);
                }
            }
            foreach (var ip in san.EnumerateIPAddresses())
            {
                sanBuilder.AddIpAddress(ip);
                requestHasSans = true;
            }
        }

        // Only the server path adds this URI, so a CSR submitted through SignCertificateRequest
        // cannot claim it, even by listing it in its SAN, because URIs are not copied.
        if (markAsPulse)
        {
            // Marks the leaf cert as a Pulse cert so all clients can verify identity.
            sanBuilder.AddUri(new Uri("urn:selravo:pulse"));
            requestHasSans = true;
        }
        // With no surviving names and no Pulse marker, the leaf is issued with no SAN extension at
        // all.
        if (requestHasSans)
            copiedSan.CertificateExtensions.Add(sanBuilder.Build(critical: false));

        // Critical and not a CA, so the leaf cannot be used to sign further certificates, which
        // matches the root's path length of 0.
        copiedSan.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: false, hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: true));
        copiedSan.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, critical: true));
        copiedSan.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1") /* serverAuth */], critical: false));

        // Points the leaf to the root by key identifier when the root has one; a root loaded from
        // disk without it is identified by issuer name and serial instead.
        var caSki = ca.Extensions.OfType<X509SubjectKeyIdentifierExtension>().FirstOrDefault();
        copiedSan.CertificateExtensions.Add(caSki != null
            ? X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(caSki)
            : X509AuthorityKeyIdentifierExtension.CreateFromIssuerNameAndSerialNumber(ca.SubjectName, ca.SerialNumberBytes.Span));

        // Random 16-byte serial (RFC 5280 compliant)
        var serialBytes = new byte[16];
        RandomNumberGenerator.Fill(serialBytes);
        // Clearing the top bit keeps the DER integer positive, so the 16 bytes give 127 random
        // bits and never need a leading zero.
        serialBytes[0] &= 0x7F; // ensure non-negative

        // Back-dated one day to tolerate clock skew between signer and verifier; the leaf is
        // therefore valid for validityDays + 1 days in total, capped at LeafValidityDays.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = notBefore.AddDays(Math.Min(validityDays + 1, LeafValidityDays));

        // Throws if the loaded PFX has no RSA private key, for example a CA file replaced with a
        // public-only certificate.
        var caKey = ca.GetRSAPrivateKey() ?? throw new InvalidOperationException("Root CA certificate has no RSA private key");
        var generator = X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1);

        using var leafCert = copiedSan.Create(ca.SubjectName, generator, notBefore, notAfter, serialBytes);

        _logger.LogInformation(
            "{Component} signed leaf certificate: {Subject}, expires {Expiry}",
            Component, leafCert.Subject, leafCert.NotAfter);

        return leafCert.Export(X509ContentType.Cert);
    }

    private X509Certificate2 GenerateRootCA(string caPath, string pwdPath)
    {
        _logger.LogInformation("{Component} generating new Root CA certificate", Component);

        // CA needs high entropy (4096 bits) as it's the root of trust.
        using var rsa = RSA.Create(CaRsaKeySize);

        // Each generation carries a fresh timestamp and a random suffix in its subject.
        string generationStamp = $"{DateTimeOffset.UtcNow:yyyyMMdd'T'HHmmss'Z'}-{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(2))}";
        // The suffix makes each generated CA subject unique, so a regenerated CA does not share a
        // subject with one already in a trust store.
        string subjectDN = $"CN={RootCaCommonNamePrefix} {generationStamp}, O=Example Vendor, OU=Selravo";

        var request = new CertificateRequest(
            subjectDN,
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: true, hasPathLengthConstraint: true, pathLengthConstraint: 0, critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.KeyCertSign, critical: true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(
            request.PublicKey, critical: false));

        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = DateTimeOffset.UtcNow.AddDays(CaValidityDays);

        var ca = request.CreateSelfSigned(notBefore, notAfter);

        // Save to disk; save the random password sidecar alongside.
        Directory.CreateDirectory(_certificatesPath);
        var pwd = SelravoCertificateStore.GeneratePassword();
        // The password is saved before the PFX, so a PFX on disk always has its password already
        // written.
        SelravoCertificateStore.SavePassword(pwdPath, pwd);
        SelravoCertificateStore.Save(ca, caPath, pwd);

        _logger.LogInformation(
            "{Component} Root CA generated and saved: {Subject}, expires {Expiry}",
            Component, ca.Subject, ca.NotAfter);

        // Reload the saved PFX with an exportable key for signing
        var flags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;
        // Re-reads the password and PFX from disk, which also checks that the saved files can be
        // loaded the same way EnsureInitialized loads them.
        var loadPwd = SelravoCertificateStore.LoadPassword(pwdPath);
        return new X509Certificate2(caPath, loadPwd, flags);
    }
}
