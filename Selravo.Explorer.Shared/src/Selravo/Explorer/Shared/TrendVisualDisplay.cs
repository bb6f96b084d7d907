using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Visual-wide display configuration for a trend visual: layout, view,
/// whether the context is collapsed, and a description. <c>null</c> on an
/// optional field means "not configured on this visual". Fields only;
/// Frames/Bands stay on TrendVisual.
/// </summary>
[WireContract]
public record TrendVisualDisplay(TrendLayout Layout, TrendView View, bool? ContextCollapsed = null, string? Description = null);
