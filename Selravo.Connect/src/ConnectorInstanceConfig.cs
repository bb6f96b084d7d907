/*
 * Configuration for one connector instance: its identity and labels, which plugin type to load,
 * whether it is enabled, and which Atlas targets it advertises to. The plugin's own settings are
 * kept as a raw configuration section. Display attributes order the fields for a settings UI, and
 * Settings is hidden from browsing.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Configuration;

namespace Selravo.Connect;

public sealed class ConnectorInstanceConfig
{
    [Display(Name = "Id", Description = "Immutable surrogate identifier for this connector instance.", Order = 0)]
    public string Id { get; set; } = "";

    [Display(Name = "Alias", Description = "Human-readable identifier used as the first segment of Atlas binding paths. Unique within this host.", Order = 1)]
    public string? Alias { get; set; }

    [Display(Name = "Name", Description = "Editable display label. Not an identity - renaming breaks nothing.", Order = 2)]
    public string Name { get; set; } = "";

    [Display(Name = "Description", Description = "What this connector is for. Shown under its name on the detail page.", Order = 3)]
    public string? Description { get; set; }

    [Display(Name = "Plugin", Description = "Datasource plugin type to load (matched against IConnectorPluginModule.TypeName).", Order = 3)]
    public string? Type { get; set; }

    /// <summary>
    /// Matches the bool default, so an instance whose configuration omits Enabled stays off.
    /// </summary>
    [Display(Name = "Enabled", Description = "Whether this connector is materialized and advertised at startup.", Order = 4)]
    [DefaultValue(false)]
    public bool Enabled { get; set; }

    /// <summary>
    /// Nullable, so a missing key stays null rather than becoming an empty list.
    /// </summary>
    [Display(Name = "Atlases", Description = "Atlas keys this connector advertises to. Empty = all Atlases.", Order = 5)]
    public List<string>? AtlasIds { get; set; }

    [Browsable(false)]
    public IConfigurationSection? Settings { get; set; }
}
