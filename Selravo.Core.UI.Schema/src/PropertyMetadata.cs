using System.Collections.Generic;

using Selravo.Core.UI.Enums;

namespace Selravo.Core.UI.Schema;

/// <summary>
/// A field in a property panel. May contain nested <see cref="Fields"/> for grouped/object fields.
/// Metadata that alters UI rendering or validation — display/disable conditions, confirmChange,
/// always-enabled — lives here or on the same field.
/// </summary>
public class PropertyMetadata
{
    /// <summary>
    /// Used as the JSON key for this field's default, so it must be unique among siblings.
    /// </summary>
    public string Id               { get; set; } = string.Empty;
    public string Label            { get; set; } = string.Empty;
    public PropertyFieldType Type  { get; set; }
    public string? Group           { get; set; }
    public int Order               { get; set; }
    public string? Help            { get; set; }
    public bool Required           { get; set; }
    public bool ReadOnly           { get; set; }
    public bool Hidden             { get; set; }
    /// <summary>
    /// Typed as object so any JSON-serializable value can serve; SchemaDefaults skips it when null
    /// or when Fields is non-empty.
    /// </summary>
    public object? Default         { get; set; }
    public string? Placeholder     { get; set; }
    public string? Unit            { get; set; }          // e.g. "°C", "ms", "GB"
    public bool Mono               { get; set; }

    // Constraints
    public double? Min             { get; set; }
    /// <summary>
    /// Min, Max and Step are nullable so an unset bound means no limit rather than zero.
    /// </summary>
    public double? Max             { get; set; }
    public double? Step            { get; set; }
    public string? Pattern         { get; set; }

    // Select / radio
    public List<PropertyOptionValue>? Options { get; set; }

    // Composed pickers (TargetPicker, etc.) and nested groups
    public List<PropertyMetadata>? Fields { get; set; }

    // Content item schema (for JsonDescriptorPicker)
    public PropertyItemSchema? ItemSchema { get; set; }

    // Conditional visibility/disabling
    public List<PropertyCondition>? DisplayConditions { get; set; }
    /// <summary>
    /// Same condition shape as DisplayConditions; SourceProperty must be the fully qualified id for
    /// nested fields.
    /// </summary>
    public List<PropertyCondition>? DisableConditions { get; set; }
    /// <summary>
    /// Lets this field stay editable while its target is disabled, overriding DisableConditions.
    /// </summary>
    public bool AlwaysEnabled { get; set; }            // stays editable even when target is disabled

    // Mode/Prefix switch confirmation
    public PropertyConfirmChange? ConfirmChange { get; set; }

    // Additional validators beyond Required/Min/Max/Pattern
    public List<PropertyValidator>? Validators { get; set; }
}
