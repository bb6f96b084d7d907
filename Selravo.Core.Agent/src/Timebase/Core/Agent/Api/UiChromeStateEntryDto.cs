namespace Selravo.Core.Agent.Api;

/// <summary>
/// API boundary view of an accessibility-tree element.
/// </summary>
/// <param name="Role">Accessibility role name.</param>
/// <param name="Name">Element name (or label).</param>
/// <param name="Value">Element value.</param>
/// <param name="Id">Domain identifier (optional).</param>
/// <param name="Component">Component name (optional).</param>
public record UiChromeStateEntryDto(
    string Role,
    string Name,
    string Value,
    string? Id = null,
    string? Component = null);
