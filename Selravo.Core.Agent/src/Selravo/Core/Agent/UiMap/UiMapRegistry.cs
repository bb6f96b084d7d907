namespace Selravo.Core.Agent.UiMap;

/// <summary>
///     What a screen is for, in a form a model can ground on without a human to nudge it.
/// </summary>
/// <param name="Id">Stable handle, e.g. "what-adpeaks-measures".</param>
/// <param name="Product">Which product this is about.</param>
/// <param name="Title">Short handle the model can quote back.</param>
/// <param name="Body">Plain prose - why you would reach for this, and when not to.</param>
public sealed record UiConcept(string Id, string Product, string Title, string Body);

/// <summary>
///     One step in a walkthrough: which element to show, and why it is this one.
/// </summary>
/// <param name="ElementId">Which element to show - an id taken from the catalogue, never invented.</param>
/// <param name="Instruction">The user's own next action, phrased to them. Never &quot;call X&quot;.</param>
public sealed record UiStep(string ElementId, string? Instruction = null);

/// <summary>
///     In-memory registry of UI elements and concepts, loaded from a YAML catalogue at
///     registration time.
/// </summary>
public sealed class UiMapRegistry : IUiMapRegistry
{
    private readonly List<UiElement> _elements = [];
    private readonly List<UiConcept> _concepts = [];

    public UiMapRegistry(UiMapOptions options)
    {
        var seenElements = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Catalogue entries come before additional ones, so on a case-insensitive id clash the
        // first seen wins and later duplicates are dropped silently.
        foreach (var element in options.Elements.Concat(options.AdditionalElements))
        {
            if (seenElements.Add(element.Id))
            {
                _elements.Add(element);
            }
        }

        // Same first-wins rule as elements, with ids compared case-insensitively, so "Foo" and
        // "foo" count as one concept.
        var seenConcepts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var concept in options.Concepts.Concat(options.AdditionalConcepts))
        {
            if (seenConcepts.Add(concept.Id))
            {
                _concepts.Add(concept);
            }
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<UiElement> Elements => _elements;

    /// <inheritdoc />
    public IReadOnlyList<UiConcept> Concepts => _concepts;

    /// <inheritdoc />
    public IEnumerable<UiElement> SearchElements(string query, string? route = null)
    {
        // A blank query skips tokenising; a query made only of stopwords or short tokens also ends
        // up with no terms and takes the branch below.
        var terms = string.IsNullOrWhiteSpace(query)
            ? new List<string>()
            : Terms(query);

        if (terms.Count == 0)
        {
            // No terms to rank on, so the only ordering available is route locality.
            return string.IsNullOrWhiteSpace(route)
                ? _elements
                : _elements.OrderBy(e => Locality(e, route));
        }

        // Elements scoring zero are dropped, so a query whose terms match nothing returns an empty
        // sequence rather than the whole list.
        var scored = _elements
            .Select(e => new { Element = e, Score = Score(Searchable(e), query, terms) })
            .Where(x => x.Score > 0);

        // Return everything that matches, ordered by relevance - never an arbitrary prefix.
        return (string.IsNullOrWhiteSpace(route)
                ? scored.OrderByDescending(x => x.Score)
                : scored.OrderByDescending(x => x.Score).ThenBy(x => Locality(x.Element, route)))
            .Select(x => x.Element);
    }

    /// <summary>
    /// Values are appended only when present, so an element's allowed values are searchable as
    /// well, e.g. a query naming one dropdown option finds that dropdown.
    /// </summary>
    private static string Searchable(UiElement e) =>
        e.Values is null
            ? $"{e.Id} {e.Name} {e.Component} {e.Does} {e.Route} {e.Requires}"
            : $"{e.Id} {e.Name} {e.Component} {e.Does} {e.Route} {e.Requires} {string.Join(' ', e.Values)}";

    // When nothing distinguishes two rows textually, prefer the screen the user is already on.
    private static int Locality(UiElement element, string route)
    {
        // Lower is closer: exact route 0, chrome on every screen ("*") 1, a sub-route such as
        // "plots-edit" for "plots" 2, anything else 3.
        if (element.Route.Equals(route, StringComparison.OrdinalIgnoreCase)) return 0;
        if (element.Route == "*") return 1;
        // The "-" suffix keeps "plot" from matching "plots" while still matching "plot-edit".
        if (element.Route.StartsWith(route + "-", StringComparison.OrdinalIgnoreCase)) return 2;
        return 3;
    }

    /// <inheritdoc />
    public UiElement? FindElement(string id) =>
        _elements.FirstOrDefault(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <inheritdoc />
    public IEnumerable<UiConcept> SearchConcepts(string query)
    {
        // Unlike elements, concepts have no route to order by, so an empty query returns them in
        // catalogue order.
        if (string.IsNullOrWhiteSpace(query))
        {
            return _concepts;
        }

        var terms = Terms(query);
        if (terms.Count == 0)
        {
            return _concepts;
        }

        return _concepts
            .Select(c => new { Concept = c, Score = Score($"{c.Id} {c.Title} {c.Body}", query, terms) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Select(x => x.Concept);
    }

    /// <summary>
    /// Hyphen and underscore split tokens too, so an id like "what-adpeaks-measures" searches as
    /// its separate words.
    /// </summary>
    private static readonly char[] NonWord = [' ', '\t', '\n', '\r', '/', '\\', ',', '.', ';', ':', '?', '!', '(', ')', '[', ']', '"', '\'', '-', '_'];

    // Kept deliberately small - these are words that carry no meaning in a UI search, and
    // counting them is what let "7" outscore "low" for "what does 7 mean?".
    private static readonly HashSet<string> Stopwords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "how", "does", "did", "can", "you", "are", "its", "with",
        "from", "this", "that", "what", "where", "when", "into", "use", "using", "was",
        "will", "would", "should", "there", "here", "have", "has", "get", "got", "want",
        "need", "any", "all", "not",
    };

    // Meaningful tokens only: longer than two characters and not a stopword.
    private static List<string> Terms(string query) =>
        query.Split(NonWord, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.ToLowerInvariant())
            .Where(t => t.Length > 2 && !Stopwords.Contains(t))
            .Distinct()
            .ToList();

    // A whole-query match ranks above any number of fragment matches. Between equals, this does
    // NOT rank relevance - in association order those are almost always "*" chrome rows that match
    // no content terms. Callers that want a chosen element first use SearchElements with a route.
    private static int Score(string haystack, string query, List<string> terms)
    {
        // One point per distinct term found anywhere in the haystack, as a substring, so "low"
        // also counts inside "below".
        var score = terms.Count(t => haystack.Contains(t, StringComparison.OrdinalIgnoreCase));

        // The whole-query bonus is terms.Count + 1, one more than any fragment score can reach.
        // With 3 terms, fragments score at most 3 while a full match scores at least 4, so a
        // phrase match always outranks the rest.
        if (haystack.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            score += terms.Count + 1;
        }

        return score;
    }
}

/// <summary>
///     What <see cref="UiMapRegistry" /> is built from. Programmatic entries are appended to
///     whatever the YAML catalogue supplies, so an embedder can contribute its own screens
///     without forking the catalogue.
/// </summary>
public sealed class UiMapOptions
{
    /// <summary>Elements from the YAML catalogue. Read first, so an entry here wins over <see cref="AdditionalElements"/> on a duplicate id.</summary>
    public List<UiElement> Elements { get; } = [];

    /// <summary>Concepts from the YAML catalogue.</summary>
    public List<UiConcept> Concepts { get; } = [];

    /// <summary>Elements added in code. One whose id the catalogue already has is ignored.</summary>
    public List<UiElement> AdditionalElements { get; } = [];

    /// <summary>Concepts added in code. One whose id the catalogue already has is ignored.</summary>
    public List<UiConcept> AdditionalConcepts { get; } = [];
}
