/*
 * Creates RSA certificates, either self-signed or as unsigned requests that another key signs.
 * Both paths compose the same subject and add the same subject alternative names and key usages,
 * so both kinds of certificate cover the same identities. The SAN set starts from the caller's
 * names and always includes the IPv6 loopback. It can optionally add the machine's own names and
 * addresses, and DNS names are filtered through CertificateNames.IsValidDnsName.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Selravo.Core.Certificates;

public static class SelravoCertificateGenerator
{
    private const int RsaKeySize = 2048;
    /// <summary>
    /// This is the upper bound for validityDays, and it also caps the total span from notBefore to
    /// notAfter.
    /// </summary>
    private const int MaxValidityDays = 825;

    public static X509Certificate2 GenerateSelfSignedCertificate(string subjectName, string[] dnsNames,
        int validityDays, string organization = "QuaviBex", string organizationalUnit = "Selravo",
        string? country = null, string? state = null, string? locality = null, bool includeEnvironmentNames = true)
    {
        // The check runs before any key is generated: 0 or 826 throws, while 1 and 825 pass.
        if (validityDays < 1 || validityDays > MaxValidityDays)
            throw new ArgumentException($"Validity days must be between 1 and {MaxValidityDays}", nameof(validityDays));

        using var rsa = RSA.Create(RsaKeySize);
        // Subject parts go in the order CN, O, OU, C, ST, L, and each part is skipped when blank.
        // With subject "api" and all other fields blank, the subject is just "CN=api".
        var subjectParts = new List<string> { $"CN={subjectName}" };
        if (!string.IsNullOrWhiteSpace(organization)) subjectParts.Add($"O={organization}");
        if (!string.IsNullOrWhiteSpace(organizationalUnit)) subjectParts.Add($"OU={organizationalUnit}");
        if (!string.IsNullOrWhiteSpace(country)) subjectParts.Add($"C={country}");
        if (!string.IsNullOrWhiteSpace(state)) subjectParts.Add($"ST={state}");
        if (!string.IsNullOrWhiteSpace(locality)) subjectParts.Add($"L={locality}");

        var subject = string.Join(", ", subjectParts);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        request.CertificateExtensions.Add(BuildSubjectAlternativeNames(dnsNames, includeEnvironmentNames));
        // The false arguments mark both usage extensions as non-critical.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2")], false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));

        // Validity starts a day back. For validityDays 30, notAfter is notBefore plus 31 days,
        // which is 30 days from now. At 825, Math.Min keeps the span at 825 days from notBefore.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = notBefore.AddDays(Math.Min(validityDays + 1, MaxValidityDays));

        var cert = request.CreateSelfSigned(notBefore, notAfter);
        return cert;
    }

    /// <summary>
    /// Builds an unsigned PKCS#10 request with the same subject, SANs, and key usages the
    /// self-signed generator produces. The caller supplies the key pair and signs the
    /// request with a certificate-issuing key, isolating request construction from issuance.
    /// </summary>
    public static CertificateRequest BuildCertificateRequest(string subjectName, string[] dnsNames,
        RSA rsa,
        string organization = "QuaviBex", string organizationalUnit = "Selravo",
        string? country = null, string? state = null, string? locality = null,
        bool includeEnvironmentNames = true)
    {
        var subjectParts = new List<string> { $"CN={subjectName}" };
        if (!string.IsNullOrWhiteSpace(organization)) subjectParts.Add($"O={organization}");
        if (!string.IsNullOrWhiteSpace(organizationalUnit)) subjectParts.Add($"OU={organizationalUnit}");
        if (!string.IsNullOrWhiteSpace(country)) subjectParts.Add($"C={country}");
        if (!string.IsNullOrWhiteSpace(state)) subjectParts.Add($"ST={state}");
        if (!string.IsNullOrWhiteSpace(locality)) subjectParts.Add($"L={locality}");

        var subject = string.Join(", ", subjectParts);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        request.CertificateExtensions.Add(BuildSubjectAlternativeNames(dnsNames, includeEnvironmentNames));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2")], false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));

        return request;
    }

    private static X509Extension BuildSubjectAlternativeNames(string[] dnsNames, bool includeEnvironmentNames)
    {
        var sanBuilder = new SubjectAlternativeNameBuilder();
        var addedDnsNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var addedIps = new HashSet<IPAddress>();

        foreach (var name in dnsNames)
        {
            // Entries that parse as IP addresses become IP SANs and are deduplicated by address
            // value, so "::1" and "0:0:0:0:0:0:0:1" add only one entry.
            if (IPAddress.TryParse(name, out var ip))
            {
                if (addedIps.Add(ip))
                    sanBuilder.AddIpAddress(ip);
            }
            else
            {
                TryAddDnsName(sanBuilder, addedDnsNames, name);
            }
        }

        // The IPv6 loopback is added whatever the caller passed, unless it is already present.
        var ipv6Loopback = IPAddress.IPv6Loopback;
        if (addedIps.Add(ipv6Loopback))
            sanBuilder.AddIpAddress(ipv6Loopback);

        // The machine name, the host name and the resolved host name are each lower-cased and
        // added if valid and new.
        if (includeEnvironmentNames)
        {
            try
            {
                TryAddDnsName(sanBuilder, addedDnsNames, Environment.MachineName.ToLowerInvariant());
                var hostname = Dns.GetHostName();
                TryAddDnsName(sanBuilder, addedDnsNames, hostname.ToLowerInvariant());
                var hostEntry = Dns.GetHostEntry(hostname);
                TryAddDnsName(sanBuilder, addedDnsNames, hostEntry.HostName.ToLowerInvariant());
                // Inside a container the resolved addresses are left out; outside one, every
                // non-loopback address is added.
                if (!CertificateNames.IsRunningInContainer)
                    foreach (var ip in hostEntry.AddressList)
                        if (!IPAddress.IsLoopback(ip) && addedIps.Add(ip))
                            sanBuilder.AddIpAddress(ip);
            }
            catch (Exception ex) when (ex is SocketException or InvalidOperationException)
            {
                // DNS resolution may fail in environments without proper hostname resolution
            }
        }

        return sanBuilder.Build();
    }

    private static void TryAddDnsName(SubjectAlternativeNameBuilder sanBuilder, HashSet<string> addedDnsNames, string dnsName)
    {
        // A name is recorded before the builder sees it and removed again if AddDnsName throws, so
        // the set holds only names that made it into the extension.
        if (!CertificateNames.IsValidDnsName(dnsName) || !addedDnsNames.Add(dnsName)) return;
        try { sanBuilder.AddDnsName(dnsName); }
        catch (ArgumentException) { addedDnsNames.Remove(dnsName); }
    }

    /// <summary>
    /// The two address entries here become IP SANs when passed through
    /// BuildSubjectAlternativeNames.
    /// </summary>
    public static string[] GetDefaultDnsNames() => ["localhost", "127.0.0.1", "::1"];

    public static string[] GetDnsNamesFromCertificate(X509Certificate2 cert)
    {
        // Returns DNS entries from every SAN extension but excludes IP SANs.
        var extensions = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>();

        return extensions
            .SelectMany(extension => extension.EnumerateDnsNames())
            .ToArray();
    }
}
