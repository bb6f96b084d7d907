using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// The platform's one rule for ontology-author-supplied local names.
/// </summary>
/// <remarks>
/// The rule: a non-empty run of letters, digits, underscores, and hyphens
/// (<c>[A-Za-z0-9_-]+</c>) — a valid URI path segment.
/// </remarks>
public static class LocalNameRule
{
    /// <summary>The human-readable character rule, for validation messages.</summary>
    public const string AllowedCharacters = "letters, digits, underscores (_) and hyphens (-)";

    /// <summary>True when <paramref name="name"/> is a non-empty run of allowed characters.</summary>
    public static bool IsAllowed(string name)
    {
        // Null and empty names are rejected here, but whitespace-only names fall to the loop,
        // where a space fails the check.
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        foreach (var ch in name)
        {
            // Only ASCII ranges are listed, so accented or other non-ASCII letters are rejected
            // even though char.IsLetter would accept them.
            var ok = (ch >= 'A' && ch <= 'Z')
                || (ch >= 'a' && ch <= 'z')
                || (ch >= '0' && ch <= '9')
                || ch == '_' || ch == '-';
            if (!ok)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Validation error for a <i>new</i> local name supplied by an ontology author — the
    /// creators' shared check (ontology, class, and property creation). Returns <c>null</c>
    /// when <paramref name="name"/> passes.
    /// </summary>
    /// <param name="name">The supplied local name (may be null or whitespace).</param>
    /// <param name="kind">Noun for the messages — <c>"ontology"</c>, <c>"class"</c>,
    /// <c>"property"</c>.</param>
    /// <param name="errorPrefix">Stable error-code prefix — <c>"Ontology"</c>,
    /// <c>"OntologyClass"</c>, <c>"OntologyProperty"</c>.</param>
    public static Error? CheckNewName(string? name, string kind, string errorPrefix)
    {
        // Blank names get their own "required" message, which keeps whitespace out of the
        // character-rule message.
        if (string.IsNullOrWhiteSpace(name))
        {
            // Both failures share the code "<prefix>.InvalidName", for example
            // "OntologyClass.InvalidName", so callers can tell them apart only by the message.
            return new Error($"{errorPrefix}.InvalidName",
                $"Cannot create {kind}: a name is required.", ErrorType.Validation);
        }

        // A name with surrounding spaces fails here, since no trimming is done before the check.
        if (!IsAllowed(name))
        {
            return new Error($"{errorPrefix}.InvalidName",
                $"Cannot create {kind} '{name}': a name can only contain {AllowedCharacters}.",
                ErrorType.Validation);
        }

        return null;
    }
}
