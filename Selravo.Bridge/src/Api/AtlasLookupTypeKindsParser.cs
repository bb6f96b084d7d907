/*
 * Turns the type picker's kinds query value into AtlasLookupTypeKinds flags, reporting failure
 * through an error message instead of throwing.
 */
namespace Selravo.Bridge.Api;

/// <summary>
/// Parses the <c>kinds</c> query value of the type picker: a comma-separated list of
/// <c>entity</c>, <c>relationship</c> and <c>enum</c> (case-insensitive).
/// </summary>
public static class AtlasLookupTypeKindsParser
{
    public static bool TryParse(string? value, out AtlasLookupTypeKinds kinds, out string error)
    {
        kinds = 0;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            error = "kinds is required: a comma-separated list of entity, relationship and enum.";
            return false;
        }
        // Entries are trimmed and empty ones dropped, and each known kind ORs in its flag, so
        // repeats do no harm: "Entity, enum,,entity" yields Entity | Enum.
        foreach (var part in value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "entity": kinds |= AtlasLookupTypeKinds.Entity; break;
                case "relationship": kinds |= AtlasLookupTypeKinds.Relationship; break;
                case "enum": kinds |= AtlasLookupTypeKinds.Enum; break;
                default:
                    // An unknown entry resets kinds to zero so that a failed parse never hands
                    // back a partial set.
                    kinds = 0;
                    error = $"Unknown kind '{part}': expected entity, relationship or enum.";
                    return false;
            }
        }
        // Reached when the value holds only commas and spaces, for example " , ,", which passes
        // the blank check but leaves no entries.
        if (kinds == 0)
        {
            error = "kinds is required: a comma-separated list of entity, relationship and enum.";
            return false;
        }
        return true;
    }
}
