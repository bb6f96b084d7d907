namespace Selravo.Core.Agent.Api;

/// <summary>
/// UI context payload carrying the tab, selection and chrome state lists.
/// </summary>
/// <param name="Tabs">Structured tab state organized by browser pane.</param>
/// <param name="Selections">Active selection chips with namespaced URIs.</param>
/// <param name="State">Accessibility-tree-derived chrome elements; null when no chrome captured.</param>
public record UiContextDto(
    List<UiContextTabEntryDto> Tabs,
    List<UiContextSelectionEntryDto> Selections,
    List<UiChromeStateEntryDto>? State = null);
