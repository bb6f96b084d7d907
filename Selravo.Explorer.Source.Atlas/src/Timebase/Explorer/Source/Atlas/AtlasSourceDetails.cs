/*
 * Connection, browse and authentication settings are added to the shared SourceDetails base, and
 * the browse views are named by an enum that JSON stores by name.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Selravo.Explorer.Shared;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Explorer.Source.Atlas;

/// <summary>
/// The converter writes and reads member names instead of numbers, so stored settings hold
/// "InstanceHierarchy" or "TypeHierarchy".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AtlasBrowseView
{
    InstanceHierarchy,

    TypeHierarchy
}

/// <summary>
/// Settings for one Atlas source; the attributes drive the settings form, and the module re-checks
/// Host and Port on save.
/// </summary>
public record AtlasSourceDetails : SourceDetails
{
    /// <summary>
    /// The empty default fails Required, because empty strings are rejected by default, so a new
    /// source must set a host.
    /// </summary>
    [Display(
        GroupName = "General",
        Name = "Host",
        Order = 1,
        Description = "Hostname or IP address of the Atlas hosting the value hub")]
    [Required]
    public string Host { get; init; } = "";

    /// <summary>
    /// The initializer, not DefaultValue, gives 4551 to a record built in code.
    /// </summary>
    [Display(GroupName = "General", Name = "Port", Order = 2)]
    [Range(1, 65535)]
    [PropertyFieldType(PropertyFieldType.Number)]
    [DefaultValue(4551)]
    public int Port { get; init; } = 4551;

    [Display(GroupName = "General", Name = "Use TLS", Order = 3)]
    [DefaultValue(false)]
    public bool UseTls { get; init; }

    /// <summary>
    /// Hidden from the form by Browsable(false); defaults to an empty list.
    /// </summary>
    [Display(
        GroupName = "General",
        Name = "Browse views",
        Order = 5,
        Description = "Which Atlas hierarchies to browse. Currently only the instance hierarchy is surfaced in the tag browser.")]
    [Browsable(false)]
    public List<AtlasBrowseView> Views { get; init; } = [];

    /// <summary>
    /// Null when no authentication settings are given.
    /// </summary>
    [Display(GroupName = "Authentication", Name = "Authentication", Order = 7)]
    public AtlasAuthConfig? Auth { get; init; }
}
