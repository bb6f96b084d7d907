using System.Globalization;
using System.Text.Json.Nodes;

namespace Selravo.Core.API.HostSettings;

/// <summary>
/// How an admin-configured identity provider is addressed [the <c>Host/Port/UseTls</c> sub-fields of the
/// identity-provider object in the host settings file]: the raw values when present, so an absent
/// sub-field is distinguishable from a submitted one.
/// </summary>
public readonly record struct IdentityProviderAddress(string? Host, int? Port, bool? UseTls)
{
    /// True when the two identify the SAME provider. Hosts are compared trimmed and case-insensitively, so
    /// a lettercase difference is not treated as a change. This is NOT a DNS equivalence: <c>localhost</c>
    /// versus <c>127.0.0.1</c> still counts as different. An unset port only matches an unset port; an unset
    /// <c>UseTls</c> reads as true.
    public bool SameAs(IdentityProviderAddress other)
    {
        // Port has no default: a stored 443 against an unset port counts as a different provider.
        return string.Equals(Normal(Host), Normal(other.Host), StringComparison.OrdinalIgnoreCase)
               && Port == other.Port
               && (UseTls ?? true) == (other.UseTls ?? true);
    }

    /// <summary>
    /// Null and whitespace-only hosts both become empty, so they compare equal.
    /// </summary>
    private static string Normal(string? host) => host?.Trim() ?? "";

    /// Reads the three fields off the raw incoming IdP object, keeping "absent" distinct from "present".
    public static IdentityProviderAddress From(JsonObject? idp)
    {
        if (idp is null)
        {
            return default;
        }

        string? host = null;
        int? port = null;
        bool? useTls = null;

        // Keys match case-insensitively; a repeated key differing only in case ends with the last
        // one read.
        foreach (var (key, raw) in idp)
        {
            // Objects, arrays and JSON nulls leave that field null, the same as absent.
            if (raw is not JsonValue value)
            {
                continue;
            }

            string text = value.ToString();
            if (string.Equals(key, "Host", StringComparison.OrdinalIgnoreCase))
            {
                host = text;
            }
            else if (string.Equals(key, "Port", StringComparison.OrdinalIgnoreCase)
                     && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int p))
            {
                port = p;
            }
            else if (string.Equals(key, "UseTls", StringComparison.OrdinalIgnoreCase)
                     && bool.TryParse(text, out bool t))
            {
                useTls = t;
            }
        }

        return new IdentityProviderAddress(host, port, useTls);
    }
}
