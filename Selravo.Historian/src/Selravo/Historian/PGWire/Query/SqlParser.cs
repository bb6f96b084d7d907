using System.Text.RegularExpressions;
using Selravo.Historian.PGWire.Protocol;

namespace Selravo.Historian.PGWire.Query;

// Minimal read-only SQL parser.
//
// We do not aim to be a full SQL parser. We extract enough structure from a
// typical analytics query such as
//
//   FROM table WHERE tag = 'X' AND timestamp >= '...' AND timestamp < '...'
//              ORDER BY timestamp ASC LIMIT 1000
//
// and flag everything we do not understand.

internal static partial class SqlParser
{
    [GeneratedRegex(@"\bFROM\s+(?:\w+\.)?(\w+)(?:\s+(?:AS\s+)?\w+)?(?:\s|$|;)", RegexOptions.IgnoreCase)]
    private static partial Regex FromPattern();

    // a value is a single-quoted string or a $n parameter placeholder.
    // The negative lookbehind stops \w+ from matching the tail of a quoted
    // identifier (e.g. "branch_id" in a "service-value"."branch_id" = $1
    // predicate).
    [GeneratedRegex(@"(?<![\w""])""?(\w+)""?\s*=\s*(?:'((?:[^']|'')*)'|\$\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex EqualityPattern();

    [GeneratedRegex(@"(?<![\w""])""?timestamp""?\s*>=\s*(?:'((?:[^']|'')*)'|\$\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex TimestampGtePattern();

    // > requires a following non-'=' so it cannot match the >= operator.
    [GeneratedRegex(@"(?<![\w""])""?timestamp""?\s*>(?!=)\s*(?:'((?:[^']|'')*)'|\$\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex TimestampGtPattern();

    [GeneratedRegex(@"(?<![\w""])""?timestamp""?\s*<(?<inclusive>=)?\s*(?:'((?:[^']|'')*)'|\$\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex TimestampLtPattern();

    [GeneratedRegex(@"(?<![\w""])""?tag""?\s+IN\s*\(([^)]*)\)", RegexOptions.IgnoreCase)]
    private static partial Regex TagInPattern();

    [GeneratedRegex(@"'((?:[^']|'')*)'")]
    private static partial Regex QuotedValuePattern();

    [GeneratedRegex(@"\bORDER\s+BY\s+""?(\w+)""?(?:\s+(ASC|DESC))?", RegexOptions.IgnoreCase)]
    private static partial Regex OrderByPattern();

    [GeneratedRegex(@"\bLIMIT\s+(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex LimitPattern();

    [GeneratedRegex(@"\bOFFSET\s+(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex OffsetPattern();

    [GeneratedRegex(@"\bWHERE\s+(?<w>.*?)(?=\bORDER\s+BY\b|\bLIMIT\b|\bOFFSET\b|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex WhereClausePattern();

    [GeneratedRegex(@"\bAND\b", RegexOptions.IgnoreCase)]
    private static partial Regex AndConnectorPattern();

    [GeneratedRegex(@"\bFROM\s+(?:\w+\.)?\w+(?:\s+(?:AS\s+)?\w+)?\s*,", RegexOptions.IgnoreCase)]
    private static partial Regex CommaFromPattern();

    [GeneratedRegex(@"^\s*(\w+)")]
    private static partial Regex VerbPattern();

    [GeneratedRegex(@"^\s*SELECT\s+(?<list>.+?)\s+FROM\b", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex SelectListPattern();

    [GeneratedRegex(@"^(?:""?\w+""?\.)?\*$")]
    private static partial Regex StarPattern();

    [GeneratedRegex(@"^count\s*\(\s*\*\s*\)(?:\s+(?:AS\s+)?""?(\w+)""?)?$", RegexOptions.IgnoreCase)]
    private static partial Regex CountStarPattern();

    [GeneratedRegex(@"^(?:""?\w+""?\.)?""?(\w+)""?(?:\s+(?:AS\s+)?""?(\w+)""?)?$", RegexOptions.IgnoreCase)]
    private static partial Regex SelectColumnPattern();

    internal static ParsedQuery Parse(string sql)
    {
        var result = new ParsedQuery();
        // Classify the statement by its leading verb up front: anything but
        // SELECT is rejected with a specific error.
        var verb = VerbPattern().Match(StripLeadingComments(sql)).Groups[1].Value;
        if (!verb.Equals("SELECT", StringComparison.OrdinalIgnoreCase))
        {
            result.UnsupportedStatement = $"'{verb.ToUpperInvariant()}' is not supported: this interface is read-only; only SELECT is supported";
            return result;
        }
        // Literal-masked copy for structural scans: a keyword or punctuation inside a
        // quoted string never counts as a clause (e.g. WHERE city = 'New York'
        // has no unsupported JOIN). Value extraction below runs over the
        // raw sql.
        var masked = MaskLiterals(sql);
        // joins are outside the read-only scope and would otherwise surface
        // as confusing per-table failures.
        if (Regex.IsMatch(masked, @"\bJOIN\b", RegexOptions.IgnoreCase) || CommaFromPattern().IsMatch(masked))
        {
            result.UnsupportedStatement = "JOINs are not supported; query one table at a time";
            return result;
        }
        // subqueries in the FROM clause are not supported.
        if (Regex.IsMatch(masked, @"\bFROM\s*\(", RegexOptions.IgnoreCase))
        {
            result.UnsupportedStatement = "subqueries in FROM are not supported; query one table at a time";
            return result;
        }
        // set operations are the same class of out-of-scope structure as joins.
        if (Regex.IsMatch(masked, @"\b(UNION|INTERSECT|EXCEPT)\b", RegexOptions.IgnoreCase))
        {
            result.UnsupportedStatement = "set operations (UNION/INTERSECT/EXCEPT) are not supported";
            return result;
        }
        // aggregation is out of scope; checked on the masked text so a string
        // value such as WHERE tag = 'GROUP BY x' does not trip it.
        if (Regex.IsMatch(masked, @"\bGROUP\s+BY\b|\bHAVING\b", RegexOptions.IgnoreCase))
        {
            result.UnsupportedStatement = "GROUP BY and HAVING are not supported; count(*) is the only aggregate";
            return result;
        }

        var fromMatch = FromPattern().Match(sql);
        if (fromMatch.Success)
        {
            result.TableName = fromMatch.Groups[1].Value;
        }

        var selectMatch = SelectListPattern().Match(sql);
        if (selectMatch.Success)
        {
            ParseSelectList(selectMatch.Groups["list"].Value, result);
        }

        foreach (Match em in EqualityPattern().Matches(sql))
        {
            // an unresolved $n parameter value is not recorded as an equality.
            if (em.Groups[2].Success)
            {
                result.Equalities[em.Groups[1].Value] = Unquote(em.Groups[2].Value);
            }
        }

        var tagInMatch = TagInPattern().Match(sql);
        if (tagInMatch.Success)
        {
            foreach (Match vm in QuotedValuePattern().Matches(tagInMatch.Groups[1].Value))
            {
                result.TagList.Add(Unquote(vm.Groups[1].Value));
            }
        }

        if (TryTimestampBound(sql, TimestampGtePattern(), result, out var start))
        {
            result.Start = start;
        }
        if (TryTimestampBound(sql, TimestampGtPattern(), result, out var startExclusive))
        {
            result.Start = startExclusive;
            result.StartExclusive = true;
        }
        if (TryTimestampBound(sql, TimestampLtPattern(), result, out var end))
        {
            // an inclusive <= bound is kept as an exclusive end one microsecond (the stored
            // resolution) later.
            result.End = TimestampLtPattern().Match(sql).Groups["inclusive"].Success && end < DateTime.MaxValue.AddTicks(-TimeSpan.TicksPerMicrosecond)
                ? end.AddTicks(TimeSpan.TicksPerMicrosecond)
                : end;
        }

        var orderMatch = OrderByPattern().Match(sql);
        if (orderMatch.Success)
        {
            result.OrderBy = orderMatch.Groups[1].Value;
            result.OrderByDesc = orderMatch.Groups[2].Value.Equals("DESC", StringComparison.OrdinalIgnoreCase);
        }

        var limitMatch = LimitPattern().Match(sql);
        if (limitMatch.Success && int.TryParse(limitMatch.Groups[1].Value, out var limit))
        {
            result.Limit = limit;
        }

        var offsetMatch = OffsetPattern().Match(sql);
        if (offsetMatch.Success && int.TryParse(offsetMatch.Groups[1].Value, out var offset))
        {
            result.Offset = offset;
        }

        // After the known predicates are extracted, whatever is left in the
        // WHERE clause is unrecognized (OR, BETWEEN, != ...). Flag it so the
        // session can fail loudly instead of silently over-reading.
        CheckWhereResidue(sql, masked, result);

        return result;
    }

    // Strips the recognized predicates out of the WHERE clause and flags
    // whatever remains: structure from the literal-masked copy, content
    // from the raw text.
    private static void CheckWhereResidue(string sql, string masked, ParsedQuery result)
    {
        var match = WhereClausePattern().Match(masked);
        if (!match.Success)
        {
            return;
        }
        var group = match.Groups["w"];
        var clause = sql.Substring(group.Index, group.Length);
        clause = TimestampGtePattern().Replace(clause, " ");
        clause = TimestampGtPattern().Replace(clause, " ");
        clause = TimestampLtPattern().Replace(clause, " ");
        clause = TagInPattern().Replace(clause, " ");
        clause = EqualityPattern().Replace(clause, " ");
        clause = AndConnectorPattern().Replace(clause, " ");
        clause = clause.Replace("(", " ").Replace(")", " ").Replace(";", " ").Trim();
        if (clause.Length > 0)
        {
            clause = Regex.Replace(clause, @"\s+", " ");
            result.UnsupportedWhere = clause.Length > 120 ? clause[..120] + "..." : clause;
        }
    }

    // undoes SQL string-literal escaping.
    private static string Unquote(string value)
        => !value.Contains("''") ? value : value.Replace("''", "'");

    private static bool TryTimestampBound(string sql, Regex pattern, ParsedQuery result, out DateTime bound)
    {
        bound = default;
        var match = pattern.Match(sql);
        if (!match.Success || !match.Groups[1].Success)
        {
            return false;
        }
        var literal = Unquote(match.Groups[1].Value);
        if (PgValueCodec.TryParseTimestamp(literal, out bound))
        {
            return true;
        }
        result.UnsupportedWhere ??= $"invalid timestamp literal '{literal}'";
        return false;
    }

    // Copy of the SQL with every single-quoted string blanked to spaces
    // ('' escapes and the quotes included). Length-preserving, so match
    // indexes line up with the original text.
    private static string MaskLiterals(string sql)
    {
        var chars = sql.ToCharArray();
        var inString = false;
        for (var i = 0; i < chars.Length; i++)
        {
            if (chars[i] == '\'')
            {
                inString = !inString;
                chars[i] = ' ';
            }
            else if (inString)
            {
                chars[i] = ' ';
            }
        }
        return new string(chars);
    }

    // drop leading SQL comments and whitespace before classifying the
    // statement verb (a client may prepend comments to a query, which would otherwise blind VerbPattern and reject the statement outright).
    private static string StripLeadingComments(string sql)
        => Regex.Replace(sql, @"^\s*(?:--[^\n]*\n?|/\*.*?\*/\s*)*", "", RegexOptions.Singleline);

    // The select list is intentionally small, only COUNT(*) (any alias), one or more plain columns (optionally aliased), or *
    // otherwise the query is rejected up front rather than evaluated under a misleading computed projection.
    private static void ParseSelectList(string list, ParsedQuery result)
    {
        var trimmed = list.Trim();
        if (trimmed.StartsWith("DISTINCT", StringComparison.OrdinalIgnoreCase)
            && (trimmed.Length == 8 || char.IsWhiteSpace(trimmed[8])))
        {
            result.UnsupportedSelect = "DISTINCT";
            return;
        }
        var parts = trimmed.Split(',');
        foreach (var raw in parts)
        {
            var part = raw.Trim();
            if (StarPattern().IsMatch(part))
            {
                // SELECT * alongside named columns falls through to the
                // unsupported-select error: name the full select list.
                if (parts.Length > 1)
                {
                    result.UnsupportedSelect = trimmed;
                }
                result.SelectItems.Clear();
                return;
            }
            var countStar = CountStarPattern().Match(part);
            if (countStar.Success)
            {
                if (parts.Length > 1)
                {
                    result.UnsupportedSelect = trimmed;
                    return;
                }
                result.CountStar = true;
                result.CountAlias = countStar.Groups[1].Success ? countStar.Groups[1].Value : null;
                return;
            }
            var col = SelectColumnPattern().Match(part);
            if (!col.Success)
            {
                result.UnsupportedSelect = part;
                return;
            }
            result.SelectItems.Add((col.Groups[1].Value,
                col.Groups[2].Success ? col.Groups[2].Value : null));
        }
    }
}
