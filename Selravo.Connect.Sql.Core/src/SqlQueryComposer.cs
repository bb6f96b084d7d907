using System.Text;

namespace Selravo.Connect.Sql.Core;

/// <summary>
/// Composes the final rewritten SQL string from the user's <c>Sql</c> + pushdown plan. The
/// user's query is wrapped in a <c>WITH __src AS (...)</c> so the outer filter (time-range +
/// row-limit + robust pagination) always sees a single flat relation regardless of how complex
/// the user's own SQL is (joins, subqueries, etc.).
///
/// The outer ORDER BY is driven by the pushdown plan.
/// </summary>
internal static class SqlQueryComposer
{
    public static string Compose(string userSql, SqlPushdown pushdown, ISqlDialect dialect, bool recompile)
    {
        var sb = new StringBuilder(userSql.Length + 128);
        // The newlines around the user SQL keep a trailing line comment in it from swallowing the
        // closing parenthesis.
        sb.Append("WITH __src AS (\n").Append(userSql).Append("\n)\n");
        // The dialect decides whether a row limit sits in the SELECT head; BareLimit is passed to
        // both this and the tail so a dialect emits it in one place.
        sb.Append(dialect.OpenSelect(pushdown.BareLimit)).Append(" FROM __src");
        if (pushdown.WhereClause != null) sb.Append("\nWHERE ").Append(pushdown.WhereClause);
        if (pushdown.OrderByClause != null) sb.Append("\nORDER BY ").Append(pushdown.OrderByClause);

        // The pushdown's paging clause wins; otherwise the dialect may add a trailing row-limit clause.
        if (pushdown.PagingClause != null)
        {
            sb.Append('\n').Append(pushdown.PagingClause);
        }
        else
        {
            // Only consulted without a paging clause, so a row limit is never emitted twice in the
            // tail.
            var tail = dialect.TailLimitClause(pushdown.BareLimit);
            if (tail != null) sb.Append('\n').Append(tail);
        }

        // Appended last so that a hint such as OPTION (RECOMPILE) ends the statement.
        var hint = dialect.QueryHint(recompile);
        if (hint != null) sb.Append('\n').Append(hint);
        return sb.ToString();
    }
}
