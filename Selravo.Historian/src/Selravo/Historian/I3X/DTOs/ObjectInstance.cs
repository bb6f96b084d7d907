using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Selravo.Historian.I3X.DTOs;

/// <summary>I3X Object Instance: represents data sources in the data acquisition layer</summary>
public record ObjectInstance
{
    /// <summary>Unique identifier for the object instance, format: qual_name:INST:tag_name</summary>
    public string ElementId { get; init; } = "";

    /// <summary>Human-readable name for the object instance</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>Element ID of the object type (schema) this instance implements</summary>
    public string TypeElementId { get; init; } = "";

    /// <summary>Element ID of the parent object in the hierarchy. Empty string if this is a root-level object.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? ParentId { get; init; }

    /// <summary>Indicates whether the object has nested child objects (true for composition parent objects)</summary>
    public bool IsComposition { get; init; } = false;

    /// <summary>Indicates whether i3X extension attributes are included in the metadata</summary>
    public bool IsExtended { get; init; } = false;

    /// <summary>Additional metadata for the object instance</summary>
    public ObjectInstanceMetadata? Metadata { get; init; }
}

/// <summary>I3X Object Instance Metadata: additional metadata for an object instance, including nested child objects if this object is a composition</summary>
public record ObjectInstanceMetadata
{
    /// <summary>Namespace URI for the type definition</summary>
    public string? TypeNamespaceUri { get; init; }

    /// <summary>Element identifier for the source type</summary>
    public string? SourceTypeId { get; init; }

    /// <summary>Human-readable description of the object</summary>
    public string? Description { get; init; }

    /// <summary>
    /// Values are typed as object, so System.Text.Json writes each entry by its runtime type rather
    /// than a fixed shape, and the keys become JSON property names.
    /// </summary>
    public Dictionary<string, object>? Relationships { get; init; }

    /// <summary>Optional schema extensions for custom metadata attributes</summary>
    public object? SchemaExtensions { get; init; }

    /// <summary>
    /// Inside this record the simple name System resolves to this property, not the namespace, so
    /// any System types used here need a global:: qualifier.
    /// </summary>
    public Dictionary<string, object>? System { get; init; }
}
