using System.Text.RegularExpressions;

namespace Selravo.Connect.Sql.Core;

/// <summary>
/// What one engine refuses in user-written SQL once it is wrapped as <c>WITH __src AS (...)</c>:
/// each rule is a pattern and the reason given when a query's SQL matches it. A query that matches
/// is left out of the connector's topics and reported by Test.
/// </summary>
public sealed class UserSqlRejects(IReadOnlyList<(Regex Pattern, string Reason)> rules)
{
    /// <summary>An engine that refuses nothing.</summary>
    public static UserSqlRejects None { get; } = new(Array.Empty<(Regex, string)>());

    public IReadOnlyList<(Regex Pattern, string Reason)> Rules { get; } = rules;

    /// <summary>The reason of the first rule the SQL matches, or null when none does.</summary>
    public string? Check(string sql)
    {
        foreach (var (pattern, reason) in Rules)
            if (pattern.IsMatch(sql))
                return reason;
        return null;
    }
}
