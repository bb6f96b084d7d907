namespace Selravo.Core.Agent.Api;

/// <summary>
/// API boundary view of an active selection chip with its namespaced URI.
/// </summary>
public record UiContextSelectionEntryDto(
    string Source,
    string Kind,
    string Name,
    string Uri);
