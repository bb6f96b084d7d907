using System.Collections.Generic;

using Selravo.Core.UI.Enums;

namespace Selravo.Core.UI.Schema;

/// <summary>The field set of a property panel for one entity.</summary>
public class PropertySchema
{
    /// <summary>
    /// Names the entity this panel describes; empty by default, never null.
    /// </summary>
    public string Entity   { get; set; } = string.Empty;   // e.g. "Channel"
    /// <summary>
    /// Group definitions; fields point to one by their Group name.
    /// </summary>
    public List<PropertyGroup> Groups { get; set; } = [];

    /// <summary>All fields of the schema.</summary>
    public List<PropertyMetadata> Fields { get; set; } = [];

    /// <summary>Title template using <c>{fieldId}</c> placeholders.</summary>
    public string? TitleTemplate { get; set; }

    /// <summary>Subtitle template using <c>{fieldId}</c> placeholders.</summary>
    public string? SubtitleTemplate { get; set; }
}
