using System.Data.Common;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Connect.Sql.Core;

/// <summary>
/// Turns the engine's pushdown request into SQL for whichever engine the dialect names -
/// written once so the engines' different identifier quoting never gets a second copy
/// to drift from the first.
/// </summary>
internal static class PushdownTranslator
{
    public static SqlPushdown Translate(PushdownRequest request, ISqlDialect dialect)
    {
        // An empty request returns no clauses and no parameters, and it leaves nothing behind for
        // local processing.
        if (request.IsEmpty)
            return new SqlPushdown(null, null, null, null, Array.Empty<DbParameter>(), PushdownResidual.Empty);

        var ctx = new TranslateContext(dialect);
        // The predicate goes first so its parameters take the lowest indexes, starting at zero.
        var (where, predicateResidual) = TranslatePredicate(request.Predicate, ctx);

        // ORDER BY comes whole or not at all - a half-applied sort would leave the residual
        // re-sort working against a key order the source never applied.
        bool sortPushed = TryTranslateSortKeys(request.SortKeys, dialect, out var orderBy);

        // Paging is composed after the sort because whether a skip can land may depend on an ORDER
        // BY having been written.
        var paging = dialect.ComposePaging(request.Limit, request.Skip, sortPushed);

        // Whatever the source did not take over stays in the residual: the sort keys when
        // ORDER BY was not written, LIMIT and SKIP when the dialect did not push them.
        var residual = new PushdownResidual(
            predicateResidual,
            SortKeys: !sortPushed ? request.SortKeys : Array.Empty<PushdownSortKey>(),
            Limit: paging.LimitPushed ? null : request.Limit,
            Skip: paging.SkipPushed ? null : request.Skip);

        // A failed sort still writes nothing to orderBy, but it is checked here so no partial
        // ORDER BY can leak out.
        return new SqlPushdown(where, sortPushed ? orderBy : null,
            paging.PagingClause, paging.BareLimit, ctx.Parameters, residual);
    }

    private sealed class TranslateContext(ISqlDialect dialect)
    {
        public ISqlDialect Dialect { get; } = dialect;
        public List<DbParameter> Parameters { get; } = [];

        private int _next;

        /// <summary>
        /// One counter per translation, so names never repeat within a query, even in nested
        /// predicates.
        /// </summary>
        public string NextName() => Dialect.ParameterName(_next++);
    }

    // -------- predicate AST -> SQL --------

    /// <returns>
    /// The SQL fragment this node translates to (null when nothing translated) and the part
    /// that stays behind (null when everything translated). An AND keeps the conjunction of
    /// the children that did translate and leaves the rest behind.
    /// </returns>
    private static (string? Sql, PushdownPredicate? Residual) TranslatePredicate(PushdownPredicate? node, TranslateContext ctx) => node switch
    {
        null => (null, null),
        ComparePredicate cmp => TranslateCompare(cmp, ctx),
        AndPredicate andNode => JoinAnd(andNode.Children, ctx),
        OrPredicate orNode => JoinOr(orNode, ctx),
        NotPredicate notNode => WrapNot(notNode, ctx),
        _ => (null, node),
    };

    private static (string? Sql, PushdownPredicate? Residual) JoinAnd(IReadOnlyList<PushdownPredicate> children, TranslateContext ctx)
    {
        var terms = new List<string>();
        var residuals = new List<PushdownPredicate>();

        foreach (var child in children)
        {
            var (sql, residual) = TranslatePredicate(child, ctx);
            if (sql is not null) terms.Add(sql);
            if (residual is not null) residuals.Add(residual);
        }

        // Two or more terms get wrapped in parentheses so the AND keeps its grouping when placed
        // inside an OR or a NOT.
        string? joined = terms.Count == 0 ? null : terms.Count == 1 ? terms[0] : "(" + string.Join(" AND ", terms) + ")";
        // The residual half of an AND is itself an AND, because every untranslated child must
        // still hold.
        PushdownPredicate? residualNode = residuals.Count == 0 ? null : residuals.Count == 1 ? residuals[0] : new AndPredicate(residuals);
        return (joined, residualNode);
    }

    /// <summary>
    /// OR only translates whole - a half-translated disjunction would loosen the query,
    /// so the whole node stays behind as soon as one branch does.
    /// </summary>
    private static (string? Sql, PushdownPredicate? Residual) JoinOr(OrPredicate orNode, TranslateContext ctx)
    {
        var terms = new List<string>();
        foreach (var child in orNode.Children)
        {
            var (sql, residual) = TranslatePredicate(child, ctx);
            // A branch with even a partial residual fails the whole OR, and any parameters earlier
            // branches already added stay in the list without being referenced.
            if (sql is null || residual is not null)
                return (null, orNode);
            terms.Add(sql);
        }
        // An OR with no children translates to nothing and leaves nothing behind.
        return terms.Count == 0 ? (null, null) : ("(" + string.Join(" OR ", terms) + ")", null);
    }

    private static (string? Sql, PushdownPredicate? Residual) WrapNot(NotPredicate notNode, TranslateContext ctx)
    {
        var (sql, residual) = TranslatePredicate(notNode.Child, ctx);
        // NOT of a partial result would change which rows match, so the whole NOT stays behind
        // unless its child translated fully.
        return sql is null || residual is not null ? (null, notNode) : ("NOT (" + sql + ")", null);
    }

    private static (string? Sql, PushdownPredicate? Residual) TranslateCompare(ComparePredicate cmp, TranslateContext ctx)
    {
        if (cmp.Left is not FieldRefExpr field || field.Path.Count != 1)
            return (null, cmp); // anything but a single-segment field lands in the residual

        // The column is escaped before it is compared against null, so a name the engine cannot
        // quote stays in the residual either way.
        if (!ctx.Dialect.TryEscapeIdentifier(field.Path[0], out var col))
            return (null, cmp);

        if (cmp.Right is NullLiteralExpr)
        {
            // SQL's "= NULL" never matches, so equality with null has to be written as IS NULL;
            // other operators on null are left for local processing.
            var isNull = cmp.Op switch
            {
                PushdownCompareOp.Eq => col + " IS NULL",
                PushdownCompareOp.Neq => col + " IS NOT NULL",
                _ => null,
            };
            return (isNull, isNull is null ? cmp : null);
        }

        string? op = cmp.Op switch
        {
            PushdownCompareOp.Eq => "=",
            PushdownCompareOp.Neq => "<>",
            PushdownCompareOp.Lt => "<",
            PushdownCompareOp.Lte => "<=",
            PushdownCompareOp.Gt => ">",
            PushdownCompareOp.Gte => ">=",
            _ => null,
        };
        if (op is null)
            return (null, cmp);

        // The name is taken before binding, so a rejected literal still uses up an index; this
        // leaves a gap but never a duplicate.
        string name = ctx.NextName();
        if (!ctx.Dialect.TryCreateLiteralParameter(name, cmp.Right, out var param))
            return (null, cmp);

        ctx.Parameters.Add(param);
        return ($"{col} {op} {param.ParameterName}", null);
    }

    private static bool TryTranslateSortKeys(IReadOnlyList<PushdownSortKey> keys, ISqlDialect dialect, out string? orderBy)
    {
        orderBy = null;
        if (keys.Count == 0) return false;

        var parts = new List<string>(keys.Count);
        foreach (var key in keys)
        {
            // A single bad key fails the whole sort, matching the all-or-nothing rule in
            // Translate.
            if (key.Field.Path.Count != 1)
                return false;
            if (!dialect.TryEscapeIdentifier(key.Field.Path[0], out var col))
                return false;
            parts.Add(col + (key.Direction == SortDirection.Desc ? " DESC" : " ASC"));
        }

        orderBy = string.Join(", ", parts);
        return true;
    }
}
