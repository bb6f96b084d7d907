namespace Selravo.Atlas.Presentation.API.I3x;

/// <summary>
/// Decode/encode for the composite i3X <c>elementId</c> strings, which carry a kind
/// segment (<c>instance</c> or <c>domain</c>) under the <c>urn:atlas:i3x:</c> prefix.
/// </summary>
internal static class I3xElementId
{
    private const string I3xBase = "urn:atlas:i3x:";
    public const string InstanceBase = I3xBase + "instance:";
    public const string DomainBase = I3xBase + "domain:";

    /// <summary>Encode an instance: <c>urn:atlas:i3x:instance:{domain}:{bareId}</c>.</summary>
    public static string ForInstance(string domain, string bareId) => InstanceBase + domain + ":" + bareId;

    /// <summary>Encode a domain: <c>urn:atlas:i3x:domain:{domain}</c>.</summary>
    public static string ForDomain(string domain) => DomainBase + domain;

    /// <summary>Decode an instance ref: <c>urn:atlas:i3x:instance:{domain}:{bareId}</c>.</summary>
    public static bool TryDecodeInstance(string elementId, out string domain, out string bareId)
    {
        domain = string.Empty;
        bareId = string.Empty;

        if (elementId == null || !elementId.StartsWith(InstanceBase, StringComparison.Ordinal))
        {
            return false;
        }

        // The domain may not contain ':', because the first colon after the prefix ends it; the
        // bare id may, e.g. "urn:atlas:i3x:instance:plant:a:b" gives domain "plant" and bare id
        // "a:b".
        var rest = elementId.AsSpan(InstanceBase.Length);
        var split = rest.IndexOf(':');
        // Rejects an empty domain (colon first), a missing colon, and an empty bare id (colon
        // last).
        if (split <= 0 || split >= rest.Length - 1)
        {
            return false;
        }

        domain = rest[..split].ToString();
        bareId = rest[(split + 1)..].ToString();
        return true;
    }

    /// <summary>Decode a domain ref: <c>urn:atlas:i3x:domain:{domain}</c>.</summary>
    public static bool TryDecodeDomain(string elementId, out string domain)
    {
        domain = string.Empty;
        if (elementId == null || !elementId.StartsWith(DomainBase, StringComparison.Ordinal))
        {
            return false;
        }

        // Everything after the prefix is the domain, colons included; an empty remainder fails.
        domain = elementId[DomainBase.Length..];
        return domain.Length > 0;
    }
}
