using System.ComponentModel.DataAnnotations;
using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Explorer.Trends.Display;

/// <summary>
/// Line/point display settings. Every property uses a <c>get; init;</c> accessor and
/// absent properties persist as <c>null</c> (the "inherit" representation).
/// </summary>
public sealed record LineDisplay
{
    /// <summary>
    /// Line colour override. <c>null</c> = inherit from parent layer.
    /// </summary>
    [Display(Name = "Color", Order = 1, Description = "Line colour override (inherits when unset).")]
    [PropertyFieldType(PropertyFieldType.Color)]
    public string? Color { get; init; }

    /// <summary>
    /// Line thickness in pixels. <c>null</c> = inherit from parent layer.
    /// </summary>
    [Display(Name = "Thickness", Order = 2, Description = "Stroke width in pixels.")]
    [Range(0, 100)]
    public double? Thickness { get; init; }

    /// <summary>
    /// 0 = transparent, 1 = opaque. <c>null</c> = inherit from parent layer.
    /// </summary>
    [Display(Name = "Opacity", Order = 3, Description = "0 = transparent, 1 = opaque.")]
    [Range(0, 1)]
    public double? Opacity { get; init; }

    /// <summary>
    /// Stroke dash pattern, e.g. <c>"solid"</c> / <c>"dashed"</c> / <c>"dotted"</c>.
    /// <c>null</c> = inherit from parent layer.
    /// </summary>
    [Display(Name = "Stroke Style", Order = 4, Description = "Dash pattern, e.g. solid / dashed / dotted.")]
    public string? StrokeStyle { get; init; }
}

/// <summary>
/// Area display settings. Every property uses a <c>get; init;</c> accessor and
/// absent properties persist as <c>null</c> (the "inherit" representation).
/// </summary>
public sealed record AreaDisplay
{
    /// <summary>
    /// Line colour override. <c>null</c> = inherit from parent layer.
    /// </summary>
    [Display(Name = "Color", Order = 1, Description = "Stroke colour override (inherits when unset).")]
    [PropertyFieldType(PropertyFieldType.Color)]
    public string? Color { get; init; }

    /// <summary>
    /// Fill colour override. <c>null</c> = inherit from parent layer.
    /// </summary>
    [Display(Name = "Fill Color", Order = 2, Description = "Area fill colour override (inherits when unset).")]
    [PropertyFieldType(PropertyFieldType.Color)]
    public string? FillColor { get; init; }

    /// <summary>
    /// Line thickness in pixels. <c>null</c> = inherit from parent layer.
    /// </summary>
    [Display(Name = "Thickness", Order = 3, Description = "Stroke width in pixels.")]
    [Range(0, 100)]
    public double? Thickness { get; init; }

    /// <summary>
    /// 0 = transparent, 1 = opaque. <c>null</c> = inherit from parent layer.
    /// </summary>
    [Display(Name = "Opacity", Order = 4, Description = "0 = transparent, 1 = opaque.")]
    [Range(0, 1)]
    public double? Opacity { get; init; }

    /// <summary>
    /// Stroke dash pattern, e.g. <c>"solid"</c> / <c>"dashed"</c> / <c>"dotted"</c>.
    /// <c>null</c> = inherit from parent layer.
    /// </summary>
    [Display(Name = "Stroke Style", Order = 5, Description = "Dash pattern, e.g. solid / dashed / dotted.")]
    public string? StrokeStyle { get; init; }
}

/// <summary>
/// State-timeline display settings: per-state labels and colours, keyed by the raw
/// state value. Each entry overrides the display label and colour for that value.
/// </summary>
public sealed record StateDisplay
{
    /// <summary>
    /// Per-state-value overrides, keyed by the raw state string.
    /// </summary>
    [Display(Name = "States", Order = 1, Description = "Per-value label/colour overrides keyed by the raw state value.")]
    public Dictionary<string, StateOverride> States { get; init; } = new();
}

/// <summary>
/// A single state-value label/colour override used by <see cref="StateDisplay"/>.
/// </summary>
public sealed record StateOverride
{
    /// <summary>
    /// Display label override. <c>null</c> = inherit (use the raw state value).
    /// </summary>
    [Display(Name = "Label", Order = 1, Description = "Display label for this state value (inherits when unset).")]
    public string? Label { get; init; }

    /// <summary>
    /// Colour override for this state value. <c>null</c> = inherit.
    /// </summary>
    [Display(Name = "Color", Order = 2, Description = "Colour for this state value (inherits when unset).")]
    [PropertyFieldType(PropertyFieldType.Color)]
    public string? Color { get; init; }
}
