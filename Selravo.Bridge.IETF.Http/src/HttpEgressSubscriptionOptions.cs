/*
 * Per-subscription settings for HTTP egress: which Atlas data to follow, how each request is
 * addressed and shaped, and how rows map onto InfluxDB line protocol. Mode decides which of
 * TypeUri, InstanceUri and PropertyUri apply. BodyFormat decides whether the InfluxDB group
 * matters at all. Only Mode and Path carry Required; every other value has a usable default or may
 * be left empty.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Selravo.Bridge.Abstractions;
using Selravo.Core.UI.Annotations;

namespace Selravo.Bridge.IETF.Http;

/// <summary>
/// Per-subscription settings: what crosses the wire, how the request is shaped, and how an
/// InfluxDB point is put together. Rendered on the Subscription panel.
/// </summary>
public sealed class HttpEgressSubscriptionOptions
{
    /// <summary>
    /// Branch and Domain default to empty strings and carry no Required attribute, so an unset
    /// value passes validation here.
    /// </summary>
    [Display(Name = "Branch", Order = 1, Prompt = "e.g. main", Description = "Atlas branch to subscribe to.")]
    public string Branch { get; set; } = string.Empty;

    [Display(Name = "Domain", Order = 2, Prompt = "e.g. default", Description = "Atlas domain to subscribe to.")]
    public string Domain { get; set; } = string.Empty;

    /// <summary>
    /// Nullable together with Required, so an omitted mode fails validation instead of silently
    /// becoming the enum's first member.
    /// </summary>
    [Display(Name = "Mode", Order = 3, Description = "Subscription granularity: Type, TypeProperty, Instance, or InstanceProperty for a values subscription; TypeDescription streams the type's compiled description instead of values (TypeUri only).")]
    [Required]
    public SubscriptionMode? Mode { get; set; }

    /// <summary>
    /// Which URI fields apply depends on Mode: TypeProperty uses TypeUri with PropertyUri, and
    /// InstanceProperty uses InstanceUri with PropertyUri.
    /// </summary>
    [Display(Name = "Type URI", Order = 4, Prompt = "e.g. urn:demo:Filler", Description = "Compound-type URI. Used by the Type, TypeProperty and TypeDescription modes; for TypeDescription it may also name an enumeration type.")]
    public string? TypeUri { get; set; }

    [Display(Name = "Instance URI", Order = 5, Prompt = "e.g. urn:demo:F-101", Description = "Instance URI. Used by the Instance and InstanceProperty modes.")]
    public string? InstanceUri { get; set; }

    [Display(Name = "Property URI", Order = 6, Prompt = "e.g. urn:demo:targetTemperature", Description = "Property URI. Used by the TypeProperty and InstanceProperty modes.")]
    public string? PropertyUri { get; set; }

    /// <summary>
    /// DefaultValue(true) only records the default for metadata; the initializer is what sets it,
    /// so change both together.
    /// </summary>
    [Display(Name = "Emit full row", Order = 7, Description = "Emit every property on each change (true) or only changed columns (false). Full row is the safer egress default.")]
    [DefaultValue(true)]
    public bool EmitFullRow { get; set; } = true;

    [Display(Name = "Include watermarks", Order = 8, Description = "Include the per-row watermark in the payload. Expert flag: also delivers value-less watermark/heartbeat rows.")]
    public bool IncludeWatermarks { get; set; }

    /// <summary>
    /// Only shapes enumeration-typed properties. The initializer picks Key, which writes the stored
    /// value unchanged; no DefaultValue attribute accompanies it.
    /// </summary>
    [Display(Name = "Enum values", Order = 9, Description = "What an enumeration-typed property's value is written as: the key Atlas stores (default), the member's name, or its label.")]
    public EgressEnumValues EnumValues { get; set; } = EgressEnumValues.Key;

    // --- Request ---

    [GroupAttribute("Request", Order = 1, Label = "Request")]
    [Display(GroupName = "Request", Name = "Path", Order = 1, Prompt = "e.g. /api/v2/write?org=acme&bucket=selravo&precision=ns", Description = "Path (with optional query) appended to the base URL. Tokens: [subscription.branch], [subscription.domain], [subscription.name], [instance.uri], [instance.name], [type.uri], [type.name], [property.uri], [property.name]. Also resolved from the Atlas model: [instance.label], [instance.<property>] (a compound property needs its leaf, e.g. [instance.serialNumber.Value]), [type.label] and [property.label]. [instance.@name] always means the builtin.")]
    [Required]
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// A free-form string with no validation here, so casing and spelling are kept exactly as
    /// entered.
    /// </summary>
    [Display(GroupName = "Request", Name = "Method", Order = 2, Description = "HTTP method. POST unless the endpoint specifically wants PUT or PATCH.")]
    [DefaultValue("POST")]
    public string Method { get; set; } = "POST";

    /// <summary>
    /// Affects more than the body. The InfluxDB group below applies only to InfluxLineProtocol, and
    /// a blank instance ContentType falls back to this format's default.
    /// </summary>
    [Display(GroupName = "Request", Name = "Body format", Order = 3, Description = "Json (array), JsonLines (NDJSON), or InfluxLineProtocol. Line protocol targets InfluxDB v1, v2 and v3 through their write endpoints.")]
    [DefaultValue(HttpBodyFormat.Json)]
    public HttpBodyFormat BodyFormat { get; set; } = HttpBodyFormat.Json;

    /// <summary>
    /// With RequestPerRow, a 50-row rowset becomes 50 requests instead of one.
    /// </summary>
    [Display(GroupName = "Request", Name = "Batch mode", Order = 4, Description = "SingleRequest sends the whole rowset in one request. RequestPerRow sends one request per row - necessary for endpoints that accept only a single object, and N times the round trips.")]
    [DefaultValue(HttpBatchMode.SingleRequest)]
    public HttpBatchMode BatchMode { get; set; } = HttpBatchMode.SingleRequest;

    /// <summary>
    /// Each options object starts with its own empty Dictionary, exposed as IReadOnlyDictionary. On
    /// a name clash with an instance default, the value here wins.
    /// </summary>
    [Display(GroupName = "Request", Name = "Headers", Order = 5, Description = "Headers for this subscription. Merged over the instance defaults, which they override on conflict.")]
    public IReadOnlyDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

    // --- InfluxDB --- only meaningful for BodyFormat == InfluxLineProtocol ---

    [GroupAttribute("InfluxDB", Order = 2, Label = "InfluxDB")]
    [Display(GroupName = "InfluxDB", Name = "Measurement", Order = 1, Prompt = "e.g. readings", Description = "Line-protocol measurement name. Required for the InfluxLineProtocol format; ignored otherwise. Supports the destination tokens. Also resolved from the Atlas model: [instance.label], [instance.<property>] (a compound property needs its leaf, e.g. [instance.serialNumber.Value]), [type.label] and [property.label]. [instance.@name] always means the builtin.")]
    public string? Measurement { get; set; }

    /// <summary>
    /// Defaults to an empty list, so only the automatic instance tag is written until property URIs
    /// are listed. Tag values are always strings.
    /// </summary>
    [Display(GroupName = "InfluxDB", Name = "Tag properties", Order = 2, Description = "Property URIs written as tags - indexed and always string-valued, so keep the cardinality low. The instance URI is added as a tag automatically.")]
    public IReadOnlyList<string> TagProperties { get; set; } = [];

    /// <summary>
    /// An empty list means every non-tag property, not no fields; listing any URI restricts the
    /// fields to exactly that list.
    /// </summary>
    [Display(GroupName = "InfluxDB", Name = "Field properties", Order = 3, Description = "Property URIs written as fields - the actual values. Leave empty to write every property that is not a tag.")]
    public IReadOnlyList<string> FieldProperties { get; set; } = [];

    /// <summary>
    /// Nullable, with a default of "instance". Blank or null drops the instance tag, which suits
    /// the case where a TagProperties entry already identifies the instance.
    /// </summary>
    [Display(GroupName = "InfluxDB", Name = "Instance tag key", Order = 4, Description = "Tag key for the row's instance URI. Blank omits it - only correct if something else already identifies the instance.")]
    [DefaultValue("instance")]
    public string? InstanceTagKey { get; set; } = "instance";
}
