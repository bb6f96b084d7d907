using System.Collections.Generic;

namespace Selravo.Atlas.Infrastructure.Persistence.Validation;

/// <summary>
/// Validator message "did-you-mean?" helper.
/// </summary>
public interface IUriSuggestionService
{
    /// <summary>
    /// Return the best "did-you-mean?" suggestion for the wrong URI, or null
    /// when no candidates are available.
    /// </summary>
    string? Suggest(string wrongUri, IEnumerable<string> candidates, SuggestionKind kind = SuggestionKind.Any);
}

/// <summary>
/// Narrows the candidate pool so that a suggestion matches the kind of URI that was mistyped.
/// </summary>
public enum SuggestionKind
{
    Any,
    Class,
    Property,
    Relationship,
    Instance,
    Function
}
