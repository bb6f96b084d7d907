using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Selravo.Collector.Abstractions;

/// <summary>
/// Pure helpers for interpreting certificate lookup criteria. Kept free of X509 store access
/// so the collector (which owns the store + logging) stays small, while the decisions —
/// gating, normalisation, thumbprint-first resolution and diagnostic text — live where they
/// can be unit tested without opening a real <see cref="X509Store"/>.
/// </summary>
public static class CertificateStoreLookup
{
    /// <summary>
    /// True when the collector needs to open an X509 store at all. When both
    /// <paramref name="thumbprint"/> and <paramref name="subject"/> are blank no certificate
    /// lookup is configured.
    /// </summary>
    public static bool HasCriteria(string? thumbprint, string? subject)
        => !string.IsNullOrWhiteSpace(thumbprint) || !string.IsNullOrWhiteSpace(subject);

    /// <summary>
    /// Strips the whitespace and invisible characters that turn up when a thumbprint is pasted
    /// out of a certificate viewer. Each of these, left in place, makes
    /// <see cref="X509FindType.FindByThumbprint"/> return nothing while the same value resolves
    /// fine once normalised.
    /// <para>
    /// Removes:
    /// <list type="bullet">
    /// <item>whitespace (space, tab, CR/LF, no-break space…) — <c>char.IsWhiteSpace</c>;</item>
    /// <item>control characters (e.g. <c>U+001F</c>);</item>
    /// <item>the <c>Format</c> category (<c>Cf</c>), e.g. the zero-width space <c>U+200B</c>.</item>
    /// </list>
    /// </para>
    /// A null or empty thumbprint yields <see cref="string.Empty"/>.
    /// </summary>
    public static string NormalizeThumbprint(string thumbprint)
    {
        // Null and empty both collapse to empty here, which is why callers can pass a nullable
        // thumbprint with the null-forgiving operator.
        if (string.IsNullOrEmpty(thumbprint))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(thumbprint.Length);
        foreach (var c in thumbprint)
        {
            if (!char.IsWhiteSpace(c) &&
                !char.IsControl(c) &&
                CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.Format)
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Resolves certificates the way an operator expects: thumbprint first (it is precise and
    /// survives duplicate subject names), falling back to subject only when no certificate
    /// matched by thumbprint. Subject matching uses <see cref="X509FindType.FindBySubjectName"/>.
    /// </summary>
    public static X509Certificate2Collection Find(
        X509Certificate2Collection certificates,
        string? thumbprint,
        string? subject,
        bool validOnly)
    {
        // Normalising before the length test means a thumbprint made only of spaces or zero-width
        // characters counts as absent and the subject path is tried.
        var normalizedThumbprint = NormalizeThumbprint(thumbprint!);
        if (normalizedThumbprint.Length > 0)
        {
            var matches = certificates.Find(X509FindType.FindByThumbprint, normalizedThumbprint, validOnly);
            // An empty thumbprint match does not stop the search; a stale thumbprint still lets a
            // configured subject resolve.
            if (matches.Count > 0)
            {
                return matches;
            }
        }

        if (!string.IsNullOrWhiteSpace(subject))
        {
            // The subject is passed as configured, without normalisation, unlike the thumbprint.
            return certificates.Find(X509FindType.FindBySubjectName, subject!, validOnly);
        }

        // Returning an empty collection rather than null lets callers test Count without a null
        // check.
        return new X509Certificate2Collection();
    }

    /// <summary>
    /// Formats the configured criteria for diagnostics — only present values, so a subject-only
    /// lookup prints no empty <c>thumbprint: </c>.
    /// </summary>
    public static string Describe(string? thumbprint, string? subject)
    {
        var parts = new List<string>(2);
        // Shows the normalised thumbprint, the value actually searched for, so the diagnostic
        // matches the lookup.
        var normalizedThumbprint = NormalizeThumbprint(thumbprint!);
        if (normalizedThumbprint.Length > 0)
        {
            parts.Add("thumbprint: " + normalizedThumbprint);
        }

        if (!string.IsNullOrWhiteSpace(subject))
        {
            parts.Add("subject: " + subject);
        }

        // With neither value present this yields an empty string.
        return string.Join(", ", parts);
    }
}
