using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Selravo.Core.Auth;

namespace Selravo.Collector;

/// <summary>
/// The configuration of one collector instance: the plugin it runs, whether it is
/// active, its plugin settings and the historians it sends data to.
/// </summary>
public sealed class CollectorInstanceConfig
{
    [Display(Name = "Description", Description = "What this collector is for. Shown under its name on the detail page.", Order = 1)]
    public string? Description { get; set; }

    [Display(Name = "Plugin", Description = "The type of plugin to collect data from", Order = 1)]
    public string? Type { get; set; }

    [Display(Name = "Active", Description = "Whether data collection is active", Order = 2)]
    [DefaultValue(false)]
    public bool Active { get; set; }

    [Browsable(false)]
    public IConfigurationSection? Settings { get; set; }

    [Display(Name = "Historians", Description = "The Historian connections to send data to, and the dataset on each", Order = 3)]
    public List<HistorianLink>? Historians { get; set; }

    [Browsable(false)]
    public Dictionary<string, ResolvedHistorian>? ResolvedHistorians { get; set; }

    /// <summary>
    /// A hash over the plugin type and every historian link (with the linked
    /// connection's host, port, TLS flag and auth), so a change to any of them
    /// can be detected. Links to unknown historians still count, marked with "?".
    /// </summary>
    public string StructuralFingerprint(IReadOnlyList<HistorianConfig> historians, PulseHostIdentity host)
    {
        // A missing Historians list counts as no links, so null and empty give the same
        // fingerprint.
        var links = (Historians ?? new List<HistorianLink>())
            .Select(link =>
            {
                // Links are matched by Id; if two historians share an Id, only the first one is
                // used.
                var historian = historians.FirstOrDefault(x => x.Id == link.Id);
                // An unknown Id still adds its Id and dataset, so adding or removing a link to a
                // missing historian changes the hash.
                if (historian == null)
                    return link.Id + "\u001F" + link.Dataset + "\u001F?";

                // The 0x1F unit separator keeps fields apart, so "a"+"bc" and "ab"+"c" do not
                // collide.
                return string.Join('\u001F',
                    link.Id,
                    link.Dataset,
                    historian.Host,
                    historian.Port,
                    historian.UseTls,
                    HistorianLinkAuth.Fingerprint(historian.Auth, host));
            })
            .OrderBy(x => x, StringComparer.Ordinal);

        // A null Type hashes the same as an empty Type; 0x1E separates the type from each link.
        var parts = new List<string> { Type ?? "" };
        parts.AddRange(links);
        var text = string.Join('\u001E', parts.ToArray());
        // The result is always 64 lowercase hex characters, the SHA-256 digest of the UTF-8 text.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    [Browsable(false)]
    public string Id { get; set; } = string.Empty;

    [Display(Name = "Name", Description = "A friendly name for this collector instance", Order = 0)]
    public string Name { get; set; } = string.Empty;
}
