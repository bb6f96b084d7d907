/*
 * Works out which host names and IP addresses a server certificate must cover, and checks a
 * certificate against them. Names come from configuration, either listed directly or taken from
 * the Kestrel endpoint URLs. Required puts the loopback names first and passes every candidate
 * through Normalize, so different spellings of one identity collapse into one and invalid ones
 * drop out. Missing then compares that list with a certificate's subject alternative names.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;

namespace Selravo.Core.Certificates;

public static class CertificateNames
{
    public const string KestrelEndpointsSection = "Kestrel:Endpoints";

    public static readonly IReadOnlyList<string> Loopback = ["localhost", "127.0.0.1"];

    /// <summary>
    /// Accepts both an array section and a single comma-separated value. A value of "a, b,,c"
    /// yields a, b and c, placed after any child values. Nested children have no scalar value, so
    /// they come back null and are dropped.
    /// </summary>
    public static IReadOnlyList<string> ReadConfigured(IConfiguration configuration, string key)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        var section = configuration.GetSection(key);
        var values = section.GetChildren().Select(child => child.Value).ToList();
        if (!string.IsNullOrWhiteSpace(section.Value))
            values.AddRange(section.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        return values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!).ToList();
    }

    public static bool ReadAutoNames(IConfiguration configuration, string key)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Only a value that parses as false turns auto names off; a missing or unparseable value
        // counts as true.
        return !bool.TryParse(configuration[key], out var value) || value;
    }

    public static IReadOnlyList<string> KestrelUrls(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Each child of Kestrel:Endpoints is one endpoint, and endpoints without a Url are
        // skipped.
        return configuration.GetSection(KestrelEndpointsSection).GetChildren()
            .Select(endpoint => endpoint["Url"])
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Select(url => url!)
            .ToList();
    }

    public static IReadOnlyList<string> Required(
        IEnumerable<string> configuredNames,
        IEnumerable<string> configuredUrls,
        bool autoNames)
    {
        var required = new List<string>();
        // Duplicates are detected on normalized forms, so "LOCALHOST." adds nothing after the
        // loopback entries, while the returned list keeps insertion order.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void Add(string? name)
        {
            var normalized = Normalize(name);
            if (normalized is null || !seen.Add(normalized)) return;
            required.Add(normalized);
        }

        foreach (var name in Loopback) Add(name);
        foreach (var name in configuredNames) Add(name);
        // URL hosts are added only when auto names are on; for wildcard and any-address URLs
        // HostOf returns null, which Add ignores.
        if (autoNames)
            foreach (var url in configuredUrls) Add(HostOf(url));
        return required;
    }

    /// <summary>
    /// The host a URL names, or <c>null</c> for <c>*</c>/<c>+</c> wildcards and any-address bindings.
    /// </summary>
    public static string? HostOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var normalized = url.Trim().Replace("://*", "://0.0.0.0", StringComparison.Ordinal)
            .Replace("://+", "://0.0.0.0", StringComparison.Ordinal);
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host)) return null;
        // Brackets are trimmed so that "[::]" parses as the IPv6 any address; other hosts come
        // back in IdnHost form.
        return IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) &&
            (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
                ? null
                : uri.IdnHost;
    }

    /// <summary>
    /// A DNS name: total length at most 253 characters with an optional single trailing dot,
    /// each dot-separated label 1-63 characters with no leading or trailing hyphen.
    /// </summary>
    public static bool IsValidDnsName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;

        var trimmedEnd = name.TrimEnd('.');
        // The length difference rejects more than one trailing dot: "a.b." passes and "a.b.."
        // fails.
        if (trimmedEnd.Length == 0 || trimmedEnd.Length > 253 || name.Length - trimmedEnd.Length > 1) return false;

        foreach (var label in trimmedEnd.Split('.'))
        {
            // Empty labels, as in "a..b", fail here; characters are not checked by this method.
            if (label.Length > 63 || label.Length == 0
                || label[0] == '-' || label[^1] == '-') return false;
        }

        return true;
    }

    /// <summary>
    /// A certificate identity, or <c>null</c> when there is no valid one to install: IP
    /// literals become IP SANs (with a trailing dot and distinct spellings collapsing to one
    /// address) and valid DNS names become A-labels validated by <see cref="SubjectAlternativeNameBuilder"/>.
    /// </summary>
    public static string? Normalize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        var trimmed = name.Trim().TrimEnd('.');
        // IPv6 literals can arrive bracketed from URLs, and ToString gives each address a single
        // spelling.
        if (IPAddress.TryParse(trimmed.Trim('[', ']'), out var address))
            return address.ToString();
        if (!IsValidDnsName(trimmed)) return null;

        string ascii;
        // For example, "Example.COM." becomes "example.com"; a name IdnMapping cannot map throws
        // and is dropped.
        try { ascii = new IdnMapping().GetAscii(trimmed).ToLowerInvariant(); }
        catch (ArgumentException) { return null; }

        // A throwaway builder is used only to test whether the name would be accepted as a DNS
        // SAN.
        try { new SubjectAlternativeNameBuilder().AddDnsName(ascii); }
        catch (ArgumentException) { return null; }
        return ascii;
    }

    /// <summary>
    /// The required identities the certificate cannot serve: DNS names match case-insensitively,
    /// IP literals compare as addresses.
    /// </summary>
    public static IReadOnlyList<string> Missing(X509Certificate2 certificate, IEnumerable<string> required)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        var dnsNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var addresses = new HashSet<IPAddress>();
        foreach (var extension in certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>())
        {
            foreach (var dns in extension.EnumerateDnsNames()) dnsNames.Add(dns);
            foreach (var ip in extension.EnumerateIPAddresses()) addresses.Add(ip);
        }

        // Required names should already be normalized: IP strings compare as parsed addresses, and
        // all others compare against the DNS SANs ignoring case.
        return required.Where(name =>
            IPAddress.TryParse(name, out var address) ? !addresses.Contains(address) : !dnsNames.Contains(name)).ToList();
    }

    /// <summary>
    /// True only when the variable equals "true", ignoring case; an unset variable counts as false.
    /// </summary>
    public static bool IsRunningInContainer =>
        string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase);
}
