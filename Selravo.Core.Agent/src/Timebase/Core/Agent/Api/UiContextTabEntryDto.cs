namespace Selravo.Core.Agent.Api;

/// <summary>
/// API boundary view of an open UI tab.
/// </summary>
/// <param name="Pane">Browser pane id.</param>
/// <param name="Focused">True if the tab is the focused one in its pane.</param>
/// <param name="Kind">Domain dispatch tag.</param>
/// <param name="Name">Subject name.</param>
/// <param name="Branch">Git branch (when applicable).</param>
/// <param name="View">Git view (when applicable).</param>
/// <param name="Domain">Git domain (when applicable).</param>
public record UiContextTabEntryDto(
    string Pane,
    bool Focused,
    string Kind,
    string Name,
    string? Branch = null,
    string? View = null,
    string? Domain = null);
