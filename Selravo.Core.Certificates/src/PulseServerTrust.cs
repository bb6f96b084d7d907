using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Certificates;

/// <summary>
/// Trust Core places in a Pulse server certificate.
/// </summary>
/// <remarks>
/// A pinned leaf thumbprint goes stale whenever the bundle regenerates. Pinning the Selravo
/// root's public key (SHA-256 of its SubjectPublicKeyInfo) survives every regeneration while
/// impostors still fail.
/// </remarks>
public sealed class PulseServerTrust
{
    public const string LeafPinFileName = "pulse.pin";
    public const string RootPinFileName = "pulse-root.pin";
    public const string RootCertificateFileName = "pulse-ca.cer";

    /// <summary>
    /// The common-name prefix of Selravo Pulse root CAs.
    /// </summary>
    public const string RootCaCommonNamePrefix = "Selravo Pulse Root CA";

    private readonly string _leafPinPath;
    private readonly string _rootPinPath;
    private readonly string _rootCertificatePath;
    private readonly ILogger _logger;

    public PulseServerTrust(string certificatesDirectory, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(certificatesDirectory);

        _leafPinPath = Path.Combine(certificatesDirectory, LeafPinFileName);
        _rootPinPath = Path.Combine(certificatesDirectory, RootPinFileName);
        _rootCertificatePath = Path.Combine(certificatesDirectory, RootCertificateFileName);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Where this host caches the pinned Selravo root certificate.
    /// </summary>
    public string RootCertificatePath => _rootCertificatePath;

    public HttpClientHandler CreateHandler() => new()
    {
        ServerCertificateCustomValidationCallback = (_, certificate, chain, errors) => Validate(certificate, chain, errors),
    };

    /// <summary>
    /// Accepted when the OS already validates the chain, when the certificate is a Pulse
    /// server bundle issued by the pinned Selravo root, or when its leaf thumbprint matches
    /// the local pin (self-signed bundles, and hosts whose root pin has not been learnt yet).
    /// </summary>
    public bool Validate(X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (certificate is null) return false;

        var rootPin = SelravoCertificateStore.LoadPin(_rootPinPath);
        var presentedRoot = chain?.ChainElements is { Count: > 0 } elements ? elements[^1].Certificate : null;

        // OS trust is used only when the presented chain does not end in a Selravo root, so a
        // Selravo-rooted chain the OS happens to trust still has to pass the pin checks below.
        if (errors is SslPolicyErrors.None && !IsSelravoRoot(presentedRoot, rootPin))
            return true;

        // The Pulse marker extension gates both acceptance routes.
        if (SelravoPulseIdentity.HasMarker(certificate))
        {
            // Once a root pin exists, a marked certificate is accepted only by rebuilding the
            // chain against the cached root; the peer's own chain is not enough.
            if (rootPin is not null)
            {
                if (ChainsToPinnedRoot(certificate, chain, rootPin))
                    return true;
            }
            else if (errors is (SslPolicyErrors.None or SslPolicyErrors.RemoteCertificateNameMismatch)
                     && IsSelravoRoot(presentedRoot, rootPin: null))
            {
                // Unpinned host: a chain sent by the peer that names a Selravo root and has
                // no error other than a name mismatch. An empty chain is no evidence.
                return true;
            }
        }

        var leafHash = certificate.GetCertHashString(HashAlgorithmName.SHA256);
        var leafPin = SelravoCertificateStore.LoadPin(_leafPinPath);
        if (leafPin is not null && string.Equals(leafHash, leafPin, StringComparison.OrdinalIgnoreCase))
            return true;

        // Trust on first use happens only when no pin of either kind exists; with a root pin
        // present, an unknown leaf is refused rather than pinned.
        if (rootPin is null && leafPin is null)
            return PinLeafOnFirstContact(leafHash);

        _logger.LogWarning(
            "Refused Pulse's certificate {Subject} ({Thumbprint}): it is not trusted by the operating system, does not carry the Pulse marker under the pinned root, and matches no pin",
            certificate.Subject,
            leafHash);
        return false;
    }

    /// <summary>
    /// Pins a root learnt out of band. Trust-on-first-use for the root itself: a different
    /// root on a host that already pinned one is refused, and deleting the pin file is the
    /// only way to move a host to a new Selravo root.
    /// </summary>
    public bool AcceptRoot(X509Certificate2 root)
    {
        ArgumentNullException.ThrowIfNull(root);

        var offered = SpkiSha256(root);
        var pinned = SelravoCertificateStore.LoadPin(_rootPinPath);
        if (pinned is null)
        {
            SelravoCertificateStore.SavePin(_rootPinPath, offered);
            // The pin is read back after saving, so acceptance depends on what is actually on disk
            // and a failed write falls through to the comparison and error below.
            pinned = SelravoCertificateStore.LoadPin(_rootPinPath);
            if (string.Equals(pinned, offered, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation(
                    "Pinned the Pulse root CA {Subject}, public key SHA-256 {Fingerprint}. Compare it with the fingerprint on Pulse's Certificates page",
                    root.Subject,
                    offered);
                return true;
            }
        }

        if (string.Equals(pinned, offered, StringComparison.OrdinalIgnoreCase)) return true;

        _logger.LogError(
            "Pulse offered root CA {Subject} with public key SHA-256 {Offered}, but {Pinned} is pinned. Refusing it. If Pulse's root CA really was replaced, delete {PinFile} on this host",
            root.Subject,
            offered,
            pinned,
            _rootPinPath);
        return false;
    }

    /// <summary>
    /// Whether the certificate chains to the pinned root (chaining, name/key constraints,
    /// validity; revocation is not checked for a pinned private CA).
    /// </summary>
    public bool IsIssuedByPinnedRoot(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        var rootPin = SelravoCertificateStore.LoadPin(_rootPinPath);
        return rootPin is not null && ChainsToPinnedRoot(certificate, presented: null, rootPin);
    }

    /// <summary>The hex SHA-256 of a certificate's DER-encoded SubjectPublicKeyInfo: the pin value.</summary>
    public static string SpkiSha256(X509Certificate2 certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

    private static bool IsSelravoRoot(X509Certificate2? root, string? rootPin)
    {
        if (root is null) return false;
        if (rootPin is not null && string.Equals(SpkiSha256(root), rootPin, StringComparison.OrdinalIgnoreCase)) return true;
        // A common-name prefix match alone counts as a Selravo root, which is why Validate treats
        // such chains as not OS-trusted and sends them through the marker checks.
        return root.GetNameInfo(X509NameType.SimpleName, forIssuer: false).StartsWith(RootCaCommonNamePrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether the certificate verifies against a chain built from the pinned root certificate
    /// and whatever intermediates the peer supplied. Returns <c>false</c> when the cached root
    /// certificate is missing or its public key no longer matches the pin.
    /// </summary>
    private bool ChainsToPinnedRoot(X509Certificate2 certificate, X509Chain? presented, string rootPin)
    {
        if (!File.Exists(_rootCertificatePath)) return false;

        using var root = X509CertificateLoader.LoadCertificateFromFile(_rootCertificatePath);
        // The cached root file is checked against the pin each time, so replacing only
        // pulse-ca.cer with a different key makes chaining fail.
        if (!string.Equals(SpkiSha256(root), rootPin, StringComparison.OrdinalIgnoreCase)) return false;

        using var custom = new X509Chain();
        // The private root publishes no revocation data, so revocation checking is off;
        // CustomRootTrust limits the anchor to this one root instead of the system store.
        custom.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        custom.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        custom.ChainPolicy.CustomTrustStore.Add(root);
        // The peer's chain elements serve only as candidate intermediates; trust still has to end
        // at the custom root.
        if (presented is not null)
            foreach (var element in presented.ChainElements)
                custom.ChainPolicy.ExtraStore.Add(element.Certificate);
        return custom.Build(certificate);
    }

    private bool PinLeafOnFirstContact(string leafHash)
    {
        var pinned = SelravoCertificateStore.LoadPin(_leafPinPath);
        // The leaf pin is reloaded here so that a pin written since Validate's read is compared
        // instead of being overwritten.
        if (pinned is not null) return string.Equals(leafHash, pinned, StringComparison.OrdinalIgnoreCase);

        SelravoCertificateStore.SavePin(_leafPinPath, leafHash);
        _logger.LogWarning(
            "First contact with Pulse: trusting its certificate {Thumbprint} without verification and pinning it. Compare it with the thumbprint on Pulse's Certificates page",
            leafHash);
        return true;
    }
}
