using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Bridge.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.Sql.Core;

/// <summary>
/// One egress database subscription: which Atlas data streams in, and the statement that writes it.
/// </summary>
public sealed class SqlEgressSubscriptionOptions
{
    /// <summary>Branch to subscribe to.</summary>
    [Display(Name = "Branch", Order = 1, Description = "Atlas branch to subscribe to.", Prompt = "e.g. main")]
    public string Branch { get; set; } = string.Empty;

    /// <summary>Domain to subscribe to.</summary>
    [Display(Name = "Domain", Order = 2, Description = "Atlas domain to subscribe to.", Prompt = "e.g. default")]
    public string Domain { get; set; } = string.Empty;

    /// <summary>Subscription granularity.</summary>
    [Display(Name = "Mode", Order = 3, Description = "Subscription granularity: Type, TypeProperty, Instance, or InstanceProperty for a values subscription; TypeDescription streams the type's compiled description instead of values (TypeUri only).")]
    [Required]
    public SubscriptionMode? Mode { get; set; }

    /// <summary>Compound-type URI. Used by the Type, TypeProperty and TypeDescription modes.</summary>
    [Display(Name = "Type URI", Order = 4, Description = "Compound-type URI. Used by the Type, TypeProperty and TypeDescription modes; for TypeDescription it may also name an enumeration type.", Prompt = "e.g. urn:demo:Filler")]
    public string? TypeUri { get; set; }

    /// <summary>Instance URI. Used by the two instance modes.</summary>
    [Display(Name = "Instance URI", Order = 5, Description = "Instance URI. Used by the Instance and InstanceProperty modes.", Prompt = "e.g. urn:demo:F-101")]
    public string? InstanceUri { get; set; }

    /// <summary>Property URI. Used by the two property modes.</summary>
    [Display(Name = "Property URI", Order = 6, Description = "Property URI. Used by the TypeProperty and InstanceProperty modes.", Prompt = "e.g. urn:demo:targetTemperature")]
    public string? PropertyUri { get; set; }

    /// <summary>
    /// Emit every property on each change, true, rather than only the changed ones.
    /// </summary>
    [Display(Name = "Emit full row", Order = 7, Description = "Emit every property on each change (true) or only changed columns (false). With deltas, unchanged cells become NULL - which an unguarded upsert will overwrite good data with.")]
    [DefaultValue(true)]
    public bool EmitFullRow { get; set; } = true;

    /// <summary>
    /// Populate the <c>Watermark</c> source column and deliver value-less watermark/heartbeat rows.
    /// Expert: most writers want data, not checkpoint traffic. The <c>Watermark</c> column is present
    /// either way; this controls whether it carries a value.
    /// </summary>
    [Display(Name = "Include watermarks", Order = 8, Description = "Populate the Watermark source column. Expert flag: also delivers value-less watermark/heartbeat rows.")]
    public bool IncludeWatermarks { get; set; }

    /// <summary>
    /// How an enumeration-typed property's value is written: the key Atlas stores, its
    /// member name, or its label.
    /// </summary>
    [Display(Name = "Enum values", Order = 9, Description = "What an enumeration-typed property's value is written as: the key Atlas stores (default), the member's name, or its label.")]
    public EgressEnumValues EnumValues { get; set; }

    /// <summary>
    /// The statement run per batch. Reads the batch via the <c>{{source}}</c> placeholder and may be
    /// multi-statement. Which source-table shape it reads is
    /// <see cref="SqlEgressSubscriptionOptions.EmitFullRow"/>'s concern.
    /// </summary>
    [Group("Write", Order = 1, Label = "Write")]
    [Display(GroupName = "Write", Name = "SQL", Order = 1, Description = "Statement run per batch. Read the batch via the {{source}} placeholder, e.g. MERGE … USING {{source}} AS s ON …. May be multi-statement.", Prompt = "e.g. MERGE Target AS t USING {{source}} AS s ON t.Uri = s.InstanceUri …")]
    [DataType(DataType.MultilineText)]
    [Required]
    public string Sql { get; set; } = string.Empty;

    /// <summary>
    /// The extra columns the batch source carries: SQL column name to the property URI it is fed from.
    /// </summary>
    [Display(GroupName = "Write", Name = "Source columns", Order = 2, Description = "Extra columns on the batch source: column name → property URI. Keyed by column name because a property URI contains colons, which cannot appear in a configuration key.")]
    public IReadOnlyDictionary<string, string> SourceColumns { get; set; } = new Dictionary<string, string>();
}
