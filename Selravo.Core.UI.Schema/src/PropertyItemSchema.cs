using System.Collections.Generic;

namespace Selravo.Core.UI.Schema;

/// <summary>Schema for each item within a <see cref="PropertyFieldType.JsonDescriptorPicker"/> block.</summary>
public class PropertyItemSchema
{
    /// <summary>Title template using <c>{fieldId}</c> placeholders.</summary>
    public string? TitleTemplate { get; set; }

    /// <summary>Subtitle template using <c>{fieldId}</c> placeholders.</summary>
    public string? SubtitleTemplate { get; set; }

    /// <summary>Expandable detail fields shown inside each item.</summary>
    public List<PropertyMetadata> Fields { get; set; } = [];
}
