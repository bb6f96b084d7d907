namespace Selravo.Core.Agent.UiMap;

/// <summary>
/// Host-scoped, immutable registry of the loaded UI map (ch18 §4.3). Populated once at startup and
/// never mutated afterward — a committed def-file change reaches this index through a host restart, the
/// same staleness discipline the skills index applies to a live file. Per ch05 the registry list lives in
/// exactly ONE place given consumers by reference: the runtime's <c>ui_context</c> auto-injection and the
/// <c>search_ui_map</c> tool read it through this interface, never through a copied list.
/// </summary>
public interface IUiMapRegistry
{
    /// <summary>Every loaded element, in a stable order. Empty when no map has been authored.</summary>
    IReadOnlyList<UiElement> Elements { get; }

    /// <summary>Every loaded concept, in a stable order. Empty when no map has been authored.</summary>
    IReadOnlyList<UiConcept> Concepts { get; }

    /// <summary>
    /// Elements whose text matches <paramref name="query"/> (case-insensitive substring), optionally filtered
    /// to one route (exact match, case-insensitive). Searches the id, the route, the control label, the tags,
    /// and the description/intent text.
    /// </summary>
    IEnumerable<UiElement> SearchElements(string query, string? route = null);

    /// <summary>The element with the exact id (case-insensitive), or null — the <c>search_ui_map</c> detail path.</summary>
    UiElement? FindElement(string id);

    /// <summary>
    /// Concepts whose text matches <paramref name="query"/> — and with an EMPTY query, all of them, so
    /// ambient injection can surface every concept without one having to invent a search term.
    /// </summary>
    IEnumerable<UiConcept> SearchConcepts(string query);
}
