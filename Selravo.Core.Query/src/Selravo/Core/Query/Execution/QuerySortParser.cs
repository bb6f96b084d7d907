/*
 * Splits a comma-separated sort string into QuerySorting entries, kept in the order written, for
 * ApplyOrdering to chain. For example, "Name desc, Tags[color]" becomes name descending followed
 * by tags with the key "color", ascending.
 */
namespace Selravo.Core.Query.Execution;

/// <summary>
/// Parses sort specification strings into a list of sort fields.
/// </summary>
public static class QuerySortParser
{
    /// <summary>
    /// Parses a sort specification string.
    /// </summary>
    /// <param name="sortString">The sort string (e.g., "firstName desc, age asc").</param>
    /// <returns>A list of sort fields in order.</returns>
    public static List<QuerySorting> Parse(string? sortString)
    {
        if (string.IsNullOrWhiteSpace(sortString))
        {
            return [];
        }

        var result = new List<QuerySorting>();
        // Empty segments are dropped, so "name,,age" yields two sortings.
        var parts = sortString.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var part in parts)
        {
            var sorting = ParseSingle(part);
            result.Add(sorting);
        }

        return result;
    }

    private static QuerySorting ParseSingle(string part)
    {
        var tokens = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (tokens.Length == 0)
        {
            throw new QueryFilterException("Invalid sort specification: empty field name");
        }

        var fieldSpec = tokens[0];
        var descending = false;

        // Only "desc" or "descending", in any case, selects descending. Any other second word
        // leaves the sort ascending, and further words are ignored.
        if (tokens.Length > 1)
        {
            var directionToken = tokens[1].ToLowerInvariant();
            descending = directionToken == "desc" || directionToken == "descending";
        }

        // Check for dictionary access: field[key]
        string? dictKey = null;
        var bracketIndex = fieldSpec.IndexOf('[');
        string fieldName;

        // The check is greater than zero, so a spec that starts with '[' is kept whole as the
        // field name.
        if (bracketIndex > 0)
        {
            fieldName = fieldSpec[..bracketIndex];
            var closeBracket = fieldSpec.IndexOf(']');
            if (closeBracket > bracketIndex)
            {
                // Any text after the first ']' is dropped: "tags[color]x" gives field "tags" and
                // key "color".
                dictKey = fieldSpec[(bracketIndex + 1)..closeBracket];
            }
            else
            {
                throw new QueryFilterException(
                    $"Invalid sort specification: missing closing bracket in '{fieldSpec}'");
            }
        }
        else
        {
            fieldName = fieldSpec;
        }

        // The field name is lowercased but the dictionary key keeps its case.
        return new QuerySorting
        {
            FieldName = fieldName.ToLowerInvariant(),
            DictionaryKey = dictKey,
            Descending = descending
        };
    }
}
