/*
 * Turns an ANTLR parse tree for a Cypher read query into the engine's own AST of CypherQuery
 * clauses and CypherExpression nodes. The Visit overrides walk the tree top down: query structure
 * becomes a flat, source-ordered clause list, and each expression rule folds its operands left to
 * right into binary nodes. Updating statements, procedure CALLs, XOR, power, map literals, pattern
 * comprehensions and EXISTS subqueries throw NotSupportedException, and semantic misuse throws
 * SemanticException. Pattern building and MATCH assembly share the _inlinePredicates list: it is
 * cleared per MATCH, filled while node and relationship patterns are built, then drained into that
 * MATCH's WHERE. _inlineCounter is never reset, so synthesized variable names stay unique for the
 * life of one builder instance.
 */
using System.Globalization;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.QueryEngine.Analysis;
using Selravo.Atlas.QueryEngine.Pushdown;

namespace Selravo.Atlas.QueryEngine.Parsing;

/// <summary>
/// Visitor that builds our custom CypherNode AST from the ANTLR parse tree.
/// </summary>
public class CypherAstBuilder : CypherParserBaseVisitor<CypherNode>
{
    /// <summary>
    /// Suffix for synthesized pattern variables ("__inline_0", "__inline_1", ...). It only grows,
    /// so two anonymous patterns on one builder never get the same name, even across separate MATCH
    /// clauses.
    /// </summary>
    private int _inlineCounter;
    /// <summary>
    /// Scratch list shared between CollectMatchClauses and the pattern builders. It holds the
    /// equality and bracket-WHERE predicates of the MATCH currently being built and is meaningful
    /// only between the Clear and the fold in CollectMatchClauses.
    /// </summary>
    private readonly List<CypherExpression> _inlinePredicates = new();

    public override CypherNode VisitScript([NotNull] CypherParser.ScriptContext context)
    {
        // The script rule only wraps one query, so the result is whatever VisitQuery builds.
        return Visit(context.query());
    }

    public override CypherNode VisitQuery([NotNull] CypherParser.QueryContext context)
    {
        // Only the regular-query branch yields an AST; a standalone CALL is rejected, and any
        // other shape means the grammar produced something this visitor does not know.
        if (context.regularQuery() != null)
        {
            return Visit(context.regularQuery());
        }

        if (context.standaloneCall() != null)
        {
            throw new NotSupportedException("CALL statements are not supported");
        }

        throw new InvalidOperationException("Unexpected query structure");
    }

    public override CypherNode VisitRegularQuery([NotNull] CypherParser.RegularQueryContext context)
    {
        // With one or more UNION parts the result is a UnionQuery whose parts keep source order:
        // the leading single query first, then each union's query. Without UNION the single
        // query's node is returned directly.
        if (context.unionSt() != null && context.unionSt().Length > 0)
        {
            var parts = new List<CypherQuery>();
            parts.Add(BuildSingleQuery(context.singleQuery()));
            var isUnionAll = false;

            foreach (var unionCtx in context.unionSt())
            {
                parts.Add(BuildSingleQuery(unionCtx.singleQuery()));
                isUnionAll = unionCtx.ALL() != null;
            }

            return new UnionQuery(parts, isUnionAll);
        }

        return Visit(context.singleQuery());
    }

    private CypherQuery BuildSingleQuery(CypherParser.SingleQueryContext context)
    {
        // The cast holds because VisitSingleQuery only returns what VisitSinglePartQ or
        // VisitMultiPartQ build, and both return a CypherQuery.
        return (CypherQuery)Visit(context);
    }

    public override CypherNode VisitSingleQuery([NotNull] CypherParser.SingleQueryContext context)
    {
        // A single query is either one part (no WITH) or multi-part (WITH-separated); each is
        // delegated and both end as a CypherQuery.
        if (context.singlePartQ() != null)
        {
            return Visit(context.singlePartQ());
        }

        if (context.multiPartQ() != null)
        {
            return Visit(context.multiPartQ());
        }

        throw new InvalidOperationException("Unexpected single query structure");
    }

    public override CypherNode VisitSinglePartQ([NotNull] CypherParser.SinglePartQContext context)
    {
        var clauses = new List<CypherClause>();

        // Collect all reading statements (MATCH, UNWIND, CALL { ... })
        foreach (var readingStmt in context.readingStatement())
        {
            // Each reading statement can add more than one clause (a MATCH adds a WhereClause
            // after it), so clauses are appended to a shared list instead of returned one by one.
            CollectClauses(readingStmt, clauses);
        }

        // Collect updating statements (CREATE, MERGE, DELETE, etc.) — throws NotSupported
        foreach (var updatingStmt in context.updatingStatement())
        {
            // Called only for its exception: every branch of VisitUpdatingStatement throws, so
            // reaching the RETURN step implies the query had no updating statements.
            VisitUpdatingStatement(updatingStmt);
        }

        // Add RETURN statement if present
        var returnSt = context.returnSt();
        if (returnSt != null)
        {
            // ORDER BY, SKIP and LIMIT land after the ReturnClause as separate clauses, which is
            // the trailing shape ExtractExportAliases walks back over.
            CollectReturnClauses(returnSt, clauses);
        }

        // A query with reading statements but no RETURN still produces a CypherQuery; it just has
        // no ReturnClause.
        return new CypherQuery(clauses);
    }

    public override CypherNode VisitMultiPartQ([NotNull] CypherParser.MultiPartQContext context)
    {
        var clauses = new List<CypherClause>();

        // Walking the raw children instead of the typed accessors keeps textual order across
        // statement kinds, so MATCH, WITH and MATCH again stay interleaved as written.
        foreach (var child in context.children!)
        {
            if (child is CypherParser.ReadingStatementContext reading)
            {
                CollectClauses(reading, clauses);
            }
            else if (child is CypherParser.UpdatingStatementContext updating)
            {
                VisitUpdatingStatement(updating);
            }
            else if (child is CypherParser.WithStContext withStmt)
            {
                CollectWithClauses(withStmt, clauses);
            }
            else if (child is CypherParser.SinglePartQContext singlePart)
            {
                // The final single-part query is flattened into the same list, so the whole
                // multi-part query becomes one clause sequence instead of nested queries.
                var query = (CypherQuery)Visit(singlePart);
                clauses.AddRange(query.Clauses);
            }
        }

        return new CypherQuery(clauses);
    }

    private void CollectClauses(CypherParser.ReadingStatementContext context, List<CypherClause> clauses)
    {
        // At most one branch fires per reading statement; a statement matching none of them adds
        // nothing.
        if (context.matchSt() != null)
        {
            CollectMatchClauses(context.matchSt(), clauses);
        }
        else if (context.unwindSt() != null)
        {
            var unwindCtx = context.unwindSt();
            // UNWIND expr AS alias becomes one UnwindClause; the alias passes through the same
            // backtick stripping as other symbols.
            var srcExpr = (CypherExpression)Visit(unwindCtx.expression());
            var alias = GetSymbolText(unwindCtx.symbol());
            clauses.Add(new UnwindClause(srcExpr, alias));
        }
        else if (context.queryCallBlockSt() != null)
        {
            clauses.Add(BuildCallSubqueryClause(context.queryCallBlockSt()));
        }
        else if (context.queryCallSt() != null)
        {
            // Only the block form CALL { ... } is accepted; the procedure form is refused with a
            // hint to use it.
            throw new NotSupportedException(
                "CALL procedure invocations are not supported. Use CALL { ... } block form.");
        }
    }

    // Build a CallSubqueryClause from the grammar node. Validates the body is a plain CypherQuery
    // (UNION is rejected) and that each statement-level RETURN item has a deterministic output name.
    private CallSubqueryClause BuildCallSubqueryClause(CypherParser.QueryCallBlockStContext context)
    {
        // Any body that isn't a plain CypherQuery is rejected here with the UNION message, before
        // imports or exports are read.
        if (Visit(context.regularQuery()) is not CypherQuery innerQuery)
        {
            throw new NotSupportedException("CALL { ... } sub-queries must not contain UNION.");
        }

        var importedVariables = ExtractImportedVariables(innerQuery);
        var exportAliases = ExtractExportAliases(innerQuery);
        // An empty export list means the body did not end in RETURN (after trailing ORDER
        // BY/SKIP/LIMIT); items without a name already threw inside ExtractExportAliases.
        if (exportAliases.Count == 0)
        {
            throw new SemanticException(
                "CALL { ... } sub-query must end with a RETURN projection whose items export back to the outer scope.");
        }

        return new CallSubqueryClause(importedVariables, innerQuery, exportAliases);
    }

    // Parser treats a leading `WITH x, y` inside CALL { ... } as WithClause (not ImportingWith).
    // For passthrough-only shape we recover the imports here; any other shape yields no imports.
    private static IReadOnlyList<string> ExtractImportedVariables(CypherQuery inner)
    {
        // Only the first clause is considered, and only a WITH there can import variables.
        if (inner.Clauses.Count == 0 || inner.Clauses[0] is not WithClause leadingWith)
        { return Array.Empty<string>(); }

        var names = new List<string>(leadingWith.Items.Count);
        foreach (var item in leadingWith.Items)
        {
            // All-or-nothing: WITH a, b yields [a, b], but WITH a, b AS c yields no imports at
            // all, because a single aliased or computed item disqualifies the whole leading WITH.
            if (item.Expression is VariableExpression v && item.Alias == null)
            { names.Add(v.Name); }
            else
            { return Array.Empty<string>(); }
        }
        return names;
    }

    // The inner query must end with RETURN (optionally followed by ORDER BY, SKIP, LIMIT) — every item needs an explicit or implicit alias.
    private static IReadOnlyList<string> ExtractExportAliases(CypherQuery inner)
    {
        if (inner.Clauses.Count == 0)
        { return Array.Empty<string>(); }

        // An inner query that does not end in RETURN (after any trailing ORDER BY, SKIP or LIMIT)
        // yields no aliases, which BuildCallSubqueryClause reports as a SemanticException.
        var last = inner.Clauses.Count - 1;
        // Steps back over trailing ORDER BY, SKIP and LIMIT; for RETURN x ORDER BY x LIMIT 3 the
        // clauses end Return, OrderBy, Limit, so last moves from 2 to 0. The loop stops at index 0
        // and never goes below it.
        while (last > 0 && inner.Clauses[last] is OrderByClause or SkipClause or LimitClause)
        { last--; }
        // If the clause reached is not a RETURN, an empty list signals the caller to raise its
        // SemanticException.
        if (inner.Clauses[last] is not ReturnClause returnClause)
        { return Array.Empty<string>(); }

        var aliases = new List<string>(returnClause.Items.Count);
        foreach (var item in returnClause.Items)
        {
            // An explicit alias wins, then a bare variable's own name; RETURN x, n.name AS nm
            // exports [x, nm], while RETURN n.name throws below. RETURN * exports the name "*",
            // since BuildProjectionItems turns * into a VariableExpression named "*".
            if (item.Alias != null)
            { aliases.Add(item.Alias); }
            else if (item.Expression is VariableExpression v)
            { aliases.Add(v.Name); }
            else
            {
                throw new SemanticException(
                    "CALL { ... } sub-query RETURN items must have explicit aliases (use 'RETURN expr AS name').");
            }
        }
        return aliases;
    }

    public override CypherNode VisitUpdatingStatement([NotNull] CypherParser.UpdatingStatementContext context)
    {
        // Updating clauses are not supported by the query engine
        if (context.createSt() != null)
            throw new NotSupportedException("CREATE clauses are not supported");

        if (context.mergeSt() != null)
            throw new NotSupportedException("MERGE clauses are not supported");

        if (context.deleteSt() != null)
            throw new NotSupportedException("DELETE clauses are not supported");

        if (context.setSt() != null)
            throw new NotSupportedException("SET clauses are not supported");

        if (context.removeSt() != null)
            throw new NotSupportedException("REMOVE clauses are not supported");

        throw new InvalidOperationException("Unexpected updating statement");
    }

    private void CollectMatchClauses(CypherParser.MatchStContext context, List<CypherClause> clauses)
    {
        // OPTIONAL is carried on the MatchClause itself; its inline and WHERE predicates still
        // become a separate WhereClause after it.
        var isOptional = context.OPTIONAL() != null;
        var patternWhere = context.patternWhere();

        // Must be cleared before the patterns are built, otherwise predicates from an earlier
        // MATCH would leak into this one's WHERE.
        _inlinePredicates.Clear();
        // Building the paths is what fills _inlinePredicates, so this call has to come before the
        // fold below.
        var paths = BuildPatternPaths(patternWhere.pattern());
        clauses.Add(new MatchClause(paths, isOptional));

        // Inline predicates from the pattern are ANDed ahead of the MATCH's own WHERE
        CypherExpression? predicate = null;
        foreach (var inlinePredicate in _inlinePredicates)
        {
            // Left fold in the order the patterns appeared; three inline predicates p1, p2, p3
            // give ((p1 AND p2) AND p3).
            predicate = predicate == null ? inlinePredicate : new AndExpression(predicate, inlinePredicate);
        }

        if (patternWhere.where() != null)
        {
            var whereExpr = (CypherExpression)Visit(patternWhere.where().expression());
            // The explicit WHERE is ANDed last, so MATCH (n {id: 7}) WHERE n.on = true yields
            // (n.id = 7) AND (n.on = true).
            predicate = predicate == null ? whereExpr : new AndExpression(predicate, whereExpr);
        }

        // No WhereClause is emitted when there are neither inline predicates nor a WHERE.
        if (predicate != null)
        {
            clauses.Add(new WhereClause(predicate));
        }
    }

    /// <summary>
    /// Inline map properties and WHERE predicates from a node or relationship pattern,
    /// stored in _inlinePredicates. Returns the pattern's variable, synthesizing one when properties
    /// are present but the variable was omitted (MATCH (:Label {k: v}) also works).
    /// </summary>
    private string? CollectInlinePredicates(
        CypherParser.PropertiesContext? props,
        CypherParser.WhereContext? bracketWhere,
        string variable,
        string elementKind)
    {
        // The map is handled before the bracket WHERE, so its equalities precede that WHERE in the
        // folded predicate, and a variable synthesized for the map is reused by the WHERE.
        if (props != null) { variable = CollectInlineMapPairs(props, variable, elementKind); }

        if (bracketWhere != null)
        {
            // A name is synthesized only when the pattern has none, since the bracket predicate
            // needs a variable to refer to; a named pattern keeps its own.
            variable ??= $"__inline_{_inlineCounter++}";
            // The bracket WHERE is stored as written and not ANDed here; CollectMatchClauses does
            // the combining.
            _inlinePredicates.Add((CypherExpression)Visit(bracketWhere.expression()));
        }

        return variable;
    }

    private string CollectInlineMapPairs(
        CypherParser.PropertiesContext props,
        string variable,
        string elementKind)
    {
        // Properties given as a parameter ({...} replaced by $p) are refused; only literal
        // key/value maps turn into predicates.
        if (props.parameter() != null)
        {
            throw new NotSupportedException(
                "A parameter used as a " + elementKind + " property map is not supported. Write each key as a WHERE equality instead: WHERE x.key = $value");
        }

        var mapPairs = props.mapLit().mapPair();
        // An empty map adds no predicates and leaves the variable as is, so no name is synthesized
        // for ().
        if (mapPairs.Length == 0) { return variable; }

        // First non-empty map on an anonymous pattern takes the next counter value, e.g. (:Pump
        // {id: 1}) becomes variable "__inline_0" when the counter starts at 0.
        variable ??= $"__inline_{_inlineCounter++}";
        foreach (var pair in mapPairs)
        {
            CypherExpression lhs = new VariableExpression(variable);
            // Each name segment of the key nests one more property access on the pattern variable,
            // so a one-segment key k gives v.k.
            foreach (var segment in pair.name())
            {
                lhs = new PropertyAccessExpression(lhs, GetNameText(segment));
            }
            // Every map pair becomes its own equality, so {a: 1, b: 2} contributes v.a = 1 and v.b
            // = 2 as two predicates.
            _inlinePredicates.Add(new ComparisonExpression(
                lhs,
                ComparisonOp.Equal,
                (CypherExpression)Visit(pair.expression())));
        }
        return variable;
    }

    private List<PatternPath> BuildPatternPaths(CypherParser.PatternContext context)
    {
        var paths = new List<PatternPath>();

        // Comma-separated patterns in one MATCH become separate PatternPath entries in source
        // order.
        foreach (var patternPartCtx in context.patternPart())
        {
            paths.Add(BuildPatternPath(patternPartCtx));
        }

        return paths;
    }

    private PatternPath BuildPatternPath(CypherParser.PatternPartContext context)
    {
        string? pathVar = null;
        if (context.symbol() != null)
        {
            // A named path (p = ...) keeps its name on the PatternPath so later clauses can refer
            // to it.
            pathVar = GetSymbolText(context.symbol());
        }

        var algorithm = PathAlgorithm.None;
        // shortestPath and allShortestPaths are mutually exclusive here; neither marker leaves the
        // algorithm at None.
        if (context.SHORTEST_PATH() != null)
        {
            algorithm = PathAlgorithm.ShortestPath;
        }
        else if (context.ALL_SHORTEST_PATHS() != null)
        {
            algorithm = PathAlgorithm.AllShortestPaths;
        }

        var path = BuildPatternPathFromElem(context.patternElem());
        // The record copy via with runs only when a name or algorithm must be set; otherwise the
        // element path is returned as built.
        return (pathVar != null || algorithm != PathAlgorithm.None)
            ? path with { Variable = pathVar, Algorithm = algorithm }
            : path;
    }

    private PatternPath BuildPatternPathFromElem(CypherParser.PatternElemContext context)
    {
        // Handle parenthesized pattern element
        if (context.patternElem() != null)
        {
            // Parentheses around a pattern element add no structure, so they are unwrapped
            // recursively.
            return BuildPatternPathFromElem(context.patternElem());
        }

        // Simple pattern: node-relationship-node chain
        var elements = new List<PatternElement>();

        var firstNode = context.nodePattern();
        elements.Add(BuildNodePattern(firstNode));

        // The element list alternates node, relationship, node, ...; a chain of k hops yields 2k +
        // 1 elements starting and ending with a node.
        foreach (var chain in context.patternElemChain())
        {
            elements.Add(BuildRelationshipPattern(chain.relationshipPattern()));
            elements.Add(BuildNodePattern(chain.nodePattern()));
        }

        return new PatternPath(elements);
    }

    private NodePattern BuildNodePattern(CypherParser.NodePatternContext context)
    {
        // An anonymous node starts with a null variable; CollectInlinePredicates may then replace
        // it with a synthesized one.
        string? variable = context.symbol() != null ? GetSymbolText(context.symbol()) : null;
        var labels = new List<string>();

        if (context.nodeLabels() != null)
        {
            foreach (var label in context.nodeLabels().name())
            {
                labels.Add(GetNameText(label));
            }
        }

        // Labels stay on the NodePattern, while property maps and bracket WHEREs are lifted out
        // into _inlinePredicates.
        variable = CollectInlinePredicates(context.properties(), context.where(), variable, "node");
        return new NodePattern(variable, labels);
    }

    private RelationshipPattern BuildRelationshipPattern(CypherParser.RelationshipPatternContext context)
    {
        // Determine direction
        var hasLeft = context.LT() != null;
        var hasRight = context.GT() != null;

        RelationshipDirection direction;
        // Direction comes from the arrow heads alone: <-[]- is Incoming, -[]- is Both, and any
        // pattern with a right arrow head, including one with both, falls to Outgoing.
        if (hasLeft && !hasRight)
        {
            direction = RelationshipDirection.Incoming;
        }
        else if (!hasLeft && !hasRight)
        {
            direction = RelationshipDirection.Both;
        }
        else
        {
            direction = RelationshipDirection.Outgoing;
        }

        // Extract relationship details
        string? variable = null;
        var types = new List<string>();
        int? minHops = null;
        int? maxHops = null;

        CypherParser.PropertiesContext? relProperties = null;
        CypherParser.WhereContext? relWhere = null;

        var detail = context.relationDetail();
        // Without brackets, (a)-->(b) has no detail, so no variable, no types and single-hop
        // defaults (null min and max).
        if (detail != null)
        {
            if (detail.symbol() != null)
            {
                variable = GetSymbolText(detail.symbol());
            }

            if (detail.relationshipTypes() != null)
            {
                // Multiple types (e.g. [:A|B]) are collected in source order and kept as
                // alternatives on the pattern.
                foreach (var type in detail.relationshipTypes().name())
                {
                    types.Add(GetNameText(type));
                }
            }

            if (detail.rangeLit() != null)
            {
                // Only a present range literal sets hop bounds; without one both stay null.
                ParseRangeLit(detail.rangeLit(), out minHops, out maxHops);
            }

            relProperties = detail.properties();
            relWhere = detail.where();

            // On a variable-length edge a WHERE or property map would constrain every hop,
            // which is not supported; say so rather than dropping it.
            if (relWhere != null && detail.rangeLit() != null)
            {
                throw new NotSupportedException(
                    "A WHERE inside a variable-length relationship pattern is not supported. " +
                    "Name the path and filter its edges: MATCH p = (a)-[:Feeds*1..3]->(b) WHERE all(x IN relationships(p) WHERE x.flowRate > 1.0)");
            }
            if (relProperties != null && detail.rangeLit() != null)
            {
                throw new NotSupportedException(
                    "A property map on a variable-length relationship is not supported (in Cypher it " +
                    "constrains every edge on the path). Filter with WHERE on the path or on the end nodes instead.");
            }
        }

        // Only reached for fixed-length edges or edges without filters, since the variable-length
        // cases threw above.
        variable = CollectInlinePredicates(relProperties, relWhere, variable, "relationship");
        return new RelationshipPattern(variable, types, direction, minHops, maxHops);
    }

    private void ParseRangeLit(CypherParser.RangeLitContext context, out int? minHops, out int? maxHops)
    {
        var numLits = context.numLit();

        // Forms: *, *N, *M.., *..N, *M..N
        if (context.RANGE() == null)
        {
            // *: unbounded; *N: exactly N hops
            if (numLits.Length == 0)
            {
                // A bare * means one or more hops with no upper bound.
                minHops = 1;
                maxHops = null; // unbounded
            }
            else
            {
                // *N with no range operator pins both bounds, so *3 gives min 3 and max 3.
                var n = ParseIntLit(numLits[0]);
                minHops = n;
                maxHops = n;
            }
            return;
        }

        // Has RANGE: *..N or *M.. or *M..N
        if (numLits.Length == 0)
        {
            // *..: unbounded default
            minHops = 1;
            maxHops = null;
        }
        else if (numLits.Length == 1)
        {
            // M.. (missing right) or ..N (missing left)
            var lit = numLits[0];
            var rangeToken = context.RANGE();
            // With one number, its position relative to the .. token tells which side it is on:
            // *2.. gives min 2, max null; *..5 gives min 1, max 5.
            if (lit.Start.StartIndex < rangeToken.Symbol.StartIndex)
            {
                // M..
                minHops = ParseIntLit(numLits[0]);
                maxHops = null;
            }
            else
            {
                // ..N
                minHops = 1;
                maxHops = ParseIntLit(numLits[0]);
            }
        }
        else
        {
            // M..N
            minHops = ParseIntLit(numLits[0]);
            maxHops = ParseIntLit(numLits[1]);
        }
    }

    private int ParseIntLit(CypherParser.NumLitContext context)
    {
        // int.Parse throws on text that is not a plain integer in int range, so a hop count like
        // 1.5 or 99999999999 fails the whole parse.
        return int.Parse(context.GetText());
    }

    private void CollectReturnClauses(CypherParser.ReturnStContext context, List<CypherClause> clauses)
    {
        var projectionBody = context.projectionBody();
        // DISTINCT is kept on the ReturnClause; ORDER BY, SKIP and LIMIT become separate clauses
        // after it.
        var isDistinct = projectionBody.DISTINCT() != null;

        // Collect return items
        var items = BuildProjectionItems(projectionBody.projectionItems());

        // The ReturnClause is appended before its modifiers so later stages see RETURN, then ORDER
        // BY, then SKIP, then LIMIT in that fixed order.
        clauses.Add(new ReturnClause(items, isDistinct));

        // Optional ORDER BY
        if (projectionBody.orderSt() != null)
        {
            clauses.Add(BuildOrderByClause(projectionBody.orderSt()));
        }

        // Optional SKIP
        if (projectionBody.skipSt() != null)
        {
            var expr = (CypherExpression)Visit(projectionBody.skipSt().expression());
            // SKIP and LIMIT keep arbitrary expressions, such as a parameter, rather than being
            // reduced to integers here.
            clauses.Add(new SkipClause(expr));
        }

        // Optional LIMIT
        if (projectionBody.limitSt() != null)
        {
            var expr = (CypherExpression)Visit(projectionBody.limitSt().expression());
            clauses.Add(new LimitClause(expr));
        }
    }

    private void CollectWithClauses(CypherParser.WithStContext context, List<CypherClause> clauses)
    {
        var projectionBody = context.projectionBody();
        var isDistinct = projectionBody.DISTINCT() != null;

        // Collect items
        var items = BuildProjectionItems(projectionBody.projectionItems());

        // Optional WHERE
        WhereClause? whereClause = null;
        if (context.where() != null)
        {
            // A WITH's WHERE is stored inside the WithClause, not as a separate WhereClause, so it
            // filters the projected rows of that WITH.
            whereClause = new WhereClause((CypherExpression)Visit(context.where().expression()));
        }

        // As with RETURN, ORDER BY, SKIP and LIMIT of a WITH follow its WithClause as separate
        // clauses in the flat list.
        clauses.Add(new WithClause(items, whereClause, isDistinct));

        // Optional ORDER BY
        if (projectionBody.orderSt() != null)
        {
            clauses.Add(BuildOrderByClause(projectionBody.orderSt()));
        }

        // Optional SKIP
        if (projectionBody.skipSt() != null)
        {
            var expr = (CypherExpression)Visit(projectionBody.skipSt().expression());
            clauses.Add(new SkipClause(expr));
        }

        // Optional LIMIT
        if (projectionBody.limitSt() != null)
        {
            var expr = (CypherExpression)Visit(projectionBody.limitSt().expression());
            clauses.Add(new LimitClause(expr));
        }
    }

    private List<ReturnItem> BuildProjectionItems(CypherParser.ProjectionItemsContext context)
    {
        var items = new List<ReturnItem>();

        // Handle *
        if (context.MULT() != null)
        {
            // RETURN * becomes a VariableExpression named "*" placed first, ahead of any explicit
            // items listed after it.
            items.Add(new ReturnItem(new VariableExpression("*"), null));
        }

        foreach (var item in context.projectionItem())
        {
            var expression = (CypherExpression)Visit(item.expression());
            // Items without AS have a null alias; naming them is left to later stages, except
            // inside CALL bodies where ExtractExportAliases insists on names.
            var alias = item.symbol() != null ? GetSymbolText(item.symbol()) : null;
            items.Add(new ReturnItem(expression, alias));
        }

        return items;
    }

    private OrderByClause BuildOrderByClause(CypherParser.OrderStContext context)
    {
        var items = new List<SortItem>();

        foreach (var item in context.orderItem())
        {
            var expression = (CypherExpression)Visit(item.expression());

            // Default is ascending unless DESC or DESCENDING present
            var ascending = true;
            // Either spelling of descending flips the flag; ASC, ASCENDING or no keyword keep it
            // ascending.
            if (item.DESC() != null || item.DESCENDING() != null)
            {
                ascending = false;
            }

            items.Add(new SortItem(expression, ascending));
        }

        return new OrderByClause(items);
    }

    public override CypherNode VisitExpression([NotNull] CypherParser.ExpressionContext context)
    {
        // Expression contains multiple XorExpressions (for OR)
        var xorExprs = context.xorExpression();
        // OR is left-associative: a OR b OR c becomes ((a OR b) OR c). A single operand passes
        // through unwrapped.
        CypherExpression result = (CypherExpression)Visit(xorExprs[0]);

        // If there are multiple XorExpressions, they're connected with OR
        for (int i = 1; i < xorExprs.Length; i++)
        {
            var right = (CypherExpression)Visit(xorExprs[i]);
            result = new OrExpression(result, right);
        }

        return result;
    }

    public override CypherNode VisitXorExpression([NotNull] CypherParser.XorExpressionContext context)
    {
        var andExprs = context.andExpression();
        if (andExprs.Length > 1)
        {
            // Any real XOR (two or more operands) is refused; a single operand just passes
            // through.
            throw new NotSupportedException("XOR expressions are not supported");
        }

        return Visit(andExprs[0]);
    }

    public override CypherNode VisitAndExpression([NotNull] CypherParser.AndExpressionContext context)
    {
        var notExprs = context.notExpression();
        // AND folds left the same way as OR, so a AND b AND c becomes ((a AND b) AND c).
        CypherExpression result = (CypherExpression)Visit(notExprs[0]);

        for (int i = 1; i < notExprs.Length; i++)
        {
            var right = (CypherExpression)Visit(notExprs[i]);
            result = new AndExpression(result, right);
        }

        return result;
    }

    public override CypherNode VisitNotExpression([NotNull] CypherParser.NotExpressionContext context)
    {
        var expr = (CypherExpression)Visit(context.comparisonExpression());

        // A NOT present wraps the comparison in a NotExpression; without one the comparison passes
        // through unchanged.
        if (context.NOT() != null)
        {
            return new NotExpression(expr);
        }

        return expr;
    }

    public override CypherNode VisitComparisonExpression([NotNull] CypherParser.ComparisonExpressionContext context)
    {
        var exprs = context.addSubExpression();
        var signs = context.comparisonSigns();

        // result starts as the first operand, so an expression with no comparison sign passes
        // straight through.
        CypherExpression result = (CypherExpression)Visit(exprs[0]);
        CypherExpression left = result;

        // Chained comparisons become a pairwise AND, so "a < b < c" becomes (a < b) AND (b < c).
        for (int i = 0; i < signs.Length; i++)
        {
            var right = (CypherExpression)Visit(exprs[i + 1]);
            CypherExpression test;

            if (signs[i].REGEX_MATCH() != null)
            {
                // =~ builds a RegexExpression instead of a ComparisonExpression; it joins a chain
                // like any other sign.
                test = new RegexExpression(left, right);
            }
            else
            {
                var op = MapComparisonOp(signs[i]);
                test = new ComparisonExpression(left, op, right);
            }
            // The middle operand's node is shared by both tests: for a < b < c, b appears as the
            // right side of the first and the left side of the second.
            result = i == 0 ? test : new AndExpression(result, test);
            left = right;
        }

        return result;
    }

    private ComparisonOp MapComparisonOp(CypherParser.ComparisonSignsContext context)
    {
        // Cypher's = arrives as the ASSIGN token and maps to Equal.
        if (context.ASSIGN() != null) return ComparisonOp.Equal;
        if (context.NOT_EQUAL() != null) return ComparisonOp.NotEqual;
        if (context.LT() != null) return ComparisonOp.LessThan;
        if (context.GT() != null) return ComparisonOp.GreaterThan;
        if (context.LE() != null) return ComparisonOp.LessOrEqual;
        if (context.GE() != null) return ComparisonOp.GreaterOrEqual;

        throw new InvalidOperationException("Unknown comparison operator");
    }

    public override CypherNode VisitAddSubExpression([NotNull] CypherParser.AddSubExpressionContext context)
    {
        // Add/Sub expression contains multiple multDivExpressions separated by +/-
        var children = context.children;
        var multDivExprs = context.multDivExpression();
        CypherExpression result = (CypherExpression)Visit(multDivExprs[0]);

        if (multDivExprs.Length > 1)
        {
            // Multiple operands, need to extract operators from tokens
            int multDivIndex = 1;
            // The operand list carries no operators, so the + and - tokens are read from the
            // children in order and paired with operands 1, 2, ...; a - b + c becomes ((a - b) +
            // c).
            for (int i = 0; i < children.Count; i++)
            {
                if (children[i] is ITerminalNode terminal)
                {
                    var op = terminal.Symbol.Type;
                    if (op == CypherParser.PLUS || op == CypherParser.SUB)
                    {
                        var right = (CypherExpression)Visit(multDivExprs[multDivIndex++]);
                        var arithOp = op == CypherParser.PLUS ? ArithmeticOp.Add : ArithmeticOp.Subtract;
                        result = new ArithmeticExpression(result, arithOp, right);
                    }
                }
            }
        }

        return result;
    }

    public override CypherNode VisitMultDivExpression([NotNull] CypherParser.MultDivExpressionContext context)
    {
        // Multiplicative expression contains multiple powerExpressions separated by *, /, %
        var children = context.children;
        var powerExprs = context.powerExpression();
        CypherExpression result = (CypherExpression)Visit(powerExprs[0]);

        if (powerExprs.Length > 1)
        {
            // Multiple operands, need to extract operators from tokens
            int powerIndex = 1;
            // Same token walk as addition: a * b / c % d becomes (((a * b) / c) % d),
            // left-associative.
            for (int i = 0; i < children.Count; i++)
            {
                if (children[i] is ITerminalNode terminal)
                {
                    var op = terminal.Symbol.Type;
                    if (op == CypherParser.MULT || op == CypherParser.DIVIDE || op == CypherParser.MODULO)
                    {
                        var right = (CypherExpression)Visit(powerExprs[powerIndex++]);
                        var arithOp = op switch
                        {
                            CypherParser.MULT => ArithmeticOp.Multiply,
                            CypherParser.DIVIDE => ArithmeticOp.Divide,
                            CypherParser.MODULO => ArithmeticOp.Modulo,
                            _ => throw new InvalidOperationException("Unknown arithmetic operator")
                        };
                        result = new ArithmeticExpression(result, arithOp, right);
                    }
                }
            }
        }

        return result;
    }

    public override CypherNode VisitPowerExpression([NotNull] CypherParser.PowerExpressionContext context)
    {
        var unaryExprs = context.unaryAddSubExpression();
        if (unaryExprs.Length > 1)
        {
            // Any real power expression (two or more operands) is refused; a single operand passes
            // through.
            throw new NotSupportedException("Power (^) expressions are not supported");
        }

        return Visit(unaryExprs[0]);
    }

    public override CypherNode VisitUnaryAddSubExpression([NotNull] CypherParser.UnaryAddSubExpressionContext context)
    {
        var atomExpr = (CypherExpression)Visit(context.atomicExpression());

        // Only unary minus builds a node; a unary plus, or no sign, returns the operand as is.
        if (context.SUB() != null)
        {
            return new UnaryMinusExpression(atomExpr);
        }

        return atomExpr;
    }

    public override CypherNode VisitAtomicExpression([NotNull] CypherParser.AtomicExpressionContext context)
    {
        var propExpr = context.propertyOrLabelExpression();
        CypherExpression result = (CypherExpression)Visit(propExpr);

        // Handle string operations (STARTS WITH, ENDS WITH, CONTAINS)
        foreach (var child in context.children!)
        {
            if (child is CypherParser.StringExpressionContext stringExpr)
            {
                var prefix = stringExpr.stringExpPrefix();
                var right = (CypherExpression)Visit(stringExpr.propertyOrLabelExpression());

                if (prefix.STARTS() != null)
                {
                    result = new StartsWithExpression(result, right);
                }
                else if (prefix.ENDS() != null)
                {
                    result = new EndsWithExpression(result, right);
                }
                else if (prefix.CONTAINS() != null)
                {
                    result = new ContainsExpression(result, right);
                }
            }
            else if (child is CypherParser.ListExpressionContext listExpr)
            {
                if (listExpr.IN() != null)
                {
                    var list = (CypherExpression)Visit(listExpr.propertyOrLabelExpression());
                    // x IN list becomes an InExpression with x on the left and the list expression
                    // on the right.
                    result = new InExpression(result, list);
                }
            }
            else if (child is CypherParser.NullExpressionContext nullExpr)
            {
                // IS NOT NULL and IS NULL produce distinct node types rather than a NOT wrapping
                // IsNull.
                if (nullExpr.NOT() != null)
                {
                    result = new IsNotNullExpression(result);
                }
                else
                {
                    result = new IsNullExpression(result);
                }
            }
            else if (child is CypherParser.ClassExpressionContext classExpr)
            {
                // TYPE_KW selects IsTypeExpression, INSTANCE_KW selects IsInstanceExpression, and
                // any other class expression falls to IsAnyExpression.
                if (classExpr.TYPE_KW() != null)
                {
                    result = new IsTypeExpression(result);
                }
                else if (classExpr.INSTANCE_KW() != null)
                {
                    result = new IsInstanceExpression(result);
                }
                else
                {
                    result = new IsAnyExpression(result);
                }
            }
        }

        return result;
    }

    public override CypherNode VisitPropertyOrLabelExpression([NotNull] CypherParser.PropertyOrLabelExpressionContext context)
    {
        CypherExpression result = (CypherExpression)Visit(context.propertyExpression());

        // Check for label predicate (e.g., n:Label)
        var labels = context.nodeLabels();
        if (labels != null)
        {
            // n:A:B becomes one LabelPredicateExpression holding both labels in order, wrapping
            // the property expression on its left.
            var labelList = labels.name().Select(GetNameText).ToList();
            return new LabelPredicateExpression(result, labelList);
        }

        return result;
    }

    public override CypherNode VisitPropertyExpression([NotNull] CypherParser.PropertyExpressionContext context)
    {
        CypherExpression result = (CypherExpression)Visit(context.atom());

        // Handle property chain (e.g., n.prop1.prop2)
        foreach (var prop in context.name())
        {
            var propName = GetNameText(prop);
            result = new PropertyAccessExpression(result, propName);
        }

        return result;
    }

    public override CypherNode VisitAtom([NotNull] CypherParser.AtomContext context)
    {
        // Literal
        if (context.literal() != null)
        {
            // Checks run in this order and the first present alternative wins; a bare name only
            // reaches the variable branch if no earlier rule matched.
            return Visit(context.literal());
        }

        // Parameter
        if (context.parameter() != null)
        {
            return Visit(context.parameter());
        }

        // Count all (*)
        if (context.countAll() != null)
        {
            // count(*) is recognised at the atom level and needs no argument list.
            return new CountStarExpression();
        }

        // Parenthesized expression
        if (context.parenthesizedExpression() != null)
        {
            // Parentheses only group; they are unwrapped and leave no node of their own.
            return Visit(context.parenthesizedExpression().expression());
        }

        // Function invocation
        if (context.functionInvocation() != null)
        {
            return Visit(context.functionInvocation());
        }

        // Variable
        if (context.symbol() != null)
        {
            var name = GetSymbolText(context.symbol());
            return new VariableExpression(name);
        }

        // Case expression
        if (context.caseExpression() != null)
        {
            return Visit(context.caseExpression());
        }

        // List comprehension: [x IN list WHERE condition | expression]
        if (context.listComprehension() != null)
        {
            var comp = context.listComprehension();
            var filter = comp.filterExpression();
            var variable = GetSymbolText(filter.symbol());
            var source = (CypherExpression)Visit(filter.expression());
            // The WHERE filter and the mapping after | are both optional and stay null when
            // absent; [x IN xs] alone gives a comprehension with neither.
            var filterWhere = filter.where() != null
                ? (CypherExpression)Visit(filter.where().expression())
                : null;
            var mapping = comp.expression() != null
                ? (CypherExpression)Visit(comp.expression())
                : null;
            return new ListComprehensionExpression(variable, source, filterWhere, mapping);
        }

        if (context.patternComprehension() != null)
        {
            throw new NotSupportedException("Pattern comprehensions are not supported");
        }

        if (context.filterWith() != null)
        {
            // List predicate: all/any/none/single (x IN list WHERE predicate).
            var fw = context.filterWith();
            var filter = fw.filterExpression();
            // The kind is read from the keyword, testing ALL, ANY and NONE in turn; anything else
            // is treated as single.
            var pkind = fw.ALL() != null ? ListPredicateKind.All :
                        fw.ANY() != null ? ListPredicateKind.Any :
                        fw.NONE() != null ? ListPredicateKind.None :
                        ListPredicateKind.Single;
            if (filter.where() == null)
            {
                // Unlike a list comprehension, a list predicate needs a condition; the message
                // names the kind in lower case, e.g. all(x IN list WHERE predicate).
                throw new SemanticException(pkind.ToString().ToLowerInvariant() + "(x IN list WHERE predicate) requires a WHERE");
            }
            var pvariable = GetSymbolText(filter.symbol());
            var psource = (CypherExpression)Visit(filter.expression());
            var ppredicate = (CypherExpression)Visit(filter.where().expression());
            return new ListPredicateExpression(pkind, pvariable, psource, ppredicate);
        }

        if (context.relationshipsChainPattern() != null)
        {
            throw new NotSupportedException("Pattern expressions in non-MATCH context are not supported");
        }

        if (context.subqueryExist() != null)
        {
            throw new NotSupportedException("EXISTS subquery expressions are not supported");
        }

        throw new InvalidOperationException("Unexpected atom");
    }

    public override CypherNode VisitLiteral([NotNull] CypherParser.LiteralContext context)
    {
        if (context.boolLit() != null)
        {
            // The boolean value is true only when the TRUE token is present.
            return new LiteralExpression(context.boolLit().TRUE() != null);
        }

        if (context.numLit() != null)
        {
            return ParseNumericLiteral(context.numLit());
        }

        if (context.NULL_W() != null)
        {
            // NULL becomes a literal with a null value, not a separate node type.
            return new LiteralExpression(null);
        }

        if (context.stringLit() != null)
        {
            var text = context.stringLit().GetText();
            return new LiteralExpression(UnescapeString(text));
        }

        if (context.charLit() != null)
        {
            // Character literals go through the same quote and escape handling as strings, so they
            // also yield string values.
            var text = context.charLit().GetText();
            return new LiteralExpression(UnescapeString(text));
        }

        if (context.listLit() != null)
        {
            return Visit(context.listLit());
        }

        if (context.mapLit() != null)
        {
            throw new NotSupportedException("Map literals are not supported");
        }

        throw new InvalidOperationException("Unexpected literal");
    }

    private CypherExpression ParseNumericLiteral(CypherParser.NumLitContext context)
    {
        // Integer text is tried first: "42" yields int 42, "3000000000" exceeds int and yields
        // long, and "1.5e3" fails both integer parses and yields double 1500.
        var text = context.GetText();

        // Try to parse as integer first
        if (long.TryParse(text, out var longValue))
        {
            // Return as int if it fits, otherwise as long
            if (longValue >= int.MinValue && longValue <= int.MaxValue)
            {
                return new LiteralExpression((int)longValue);
            }
            return new LiteralExpression(longValue);
        }

        // Parse as double
        if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var doubleValue))
        {
            // Doubles are parsed with the invariant culture, so the decimal separator is always a
            // dot regardless of the machine locale.
            return new LiteralExpression(doubleValue);
        }

        // Shouldn't reach here, but return as string
        return new LiteralExpression(text);
    }

    public override CypherNode VisitListLit([NotNull] CypherParser.ListLitContext context)
    {
        var elements = new List<CypherExpression>();

        var exprChain = context.expressionChain();
        // An empty list literal [] has no expression chain and yields a ListExpression with no
        // elements.
        if (exprChain != null)
        {
            foreach (var expr in exprChain.expression())
            {
                elements.Add((CypherExpression)Visit(expr));
            }
        }

        return new ListExpression(elements);
    }

    public override CypherNode VisitParameter([NotNull] CypherParser.ParameterContext context)
    {
        string name;

        if (context.symbol() != null)
        {
            name = GetSymbolText(context.symbol());
        }
        else
        {
            // Positional parameters such as $0 keep their digits as the name, so they share one
            // name space with named parameters.
            name = context.numLit().GetText();
        }

        return new ParameterExpression(name);
    }

    public override CypherNode VisitFunctionInvocation([NotNull] CypherParser.FunctionInvocationContext context)
    {
        // Namespaced calls are joined with dots, so ns.fn(x) gets the function name "ns.fn", each
        // segment stripped of backticks.
        var functionName = string.Join(".", context.invocationName().symbol().Select(GetSymbolText));
        var isDistinct = context.DISTINCT() != null;

        var arguments = new List<CypherExpression>();
        var exprChain = context.expressionChain();
        if (exprChain != null)
        {
            foreach (var expr in exprChain.expression())
            {
                arguments.Add((CypherExpression)Visit(expr));
            }
        }

        // valueAt(entity.property, timestamp) is a temporal point-in-time read with no standard
        // Cypher spelling; recognising the name here is safer than adding a grammar keyword that
        // could shadow this function name (or a label/property called `valueAt`) everywhere else.
        if (string.Equals(functionName, "valueAt", StringComparison.OrdinalIgnoreCase))
        {
            if (isDistinct)
            {
                throw new SemanticException("valueAt does not support DISTINCT.");
            }
            if (arguments.Count != 2)
            {
                throw new SemanticException(
                    $"valueAt expects exactly two arguments (property, timestamp); got {arguments.Count}.");
            }
            // The property pattern requires the object to be a plain variable: valueAt(v.temp, ts)
            // matches, while valueAt(v.a.b, ts) fails because its object is itself a property
            // access.
            if (arguments[0] is not PropertyAccessExpression
                {
                    Object: VariableExpression subjectVariable,
                    PropertyName: var propertyName
                })
            {
                throw new SemanticException(
                    "valueAt's first argument must be a property reference on an entity variable, e.g. valueAt(v.temperature, ts).");
            }
            return new ValueAtExpression(subjectVariable.Name, propertyName, arguments[1]);
        }

        // All other functions, including aggregates like count(DISTINCT x), stay generic calls
        // with DISTINCT recorded on the node.
        return new FunctionCallExpression(functionName, arguments, isDistinct);
    }

    public override CypherNode VisitCaseExpression([NotNull] CypherParser.CaseExpressionContext context)
    {
        var expressions = context.expression();
        var whenTokens = context.WHEN();

        int exprIndex = 0;
        CypherExpression? caseOperand = null;

        // Check if there's an operand for CASE operand WHEN ...
        if (expressions.Length > whenTokens.Length * 2 + (context.ELSE() != null ? 1 : 0))
        {
            caseOperand = (CypherExpression)Visit(expressions[exprIndex]);
            exprIndex++;
        }

        var whenThenPairs = new List<(CypherExpression when, CypherExpression then)>();
        for (int i = 0; i < whenTokens.Length; i++)
        {
            // WHEN and THEN expressions are taken in consecutive pairs after the optional operand,
            // so pair i uses the next two entries.
            var whenExpr = (CypherExpression)Visit(expressions[exprIndex]);
            exprIndex++;
            var thenExpr = (CypherExpression)Visit(expressions[exprIndex]);
            exprIndex++;

            whenThenPairs.Add((whenExpr, thenExpr));
        }

        CypherExpression? elseExpr = null;
        if (context.ELSE() != null)
        {
            // ELSE, when present, is the last expression; without it the else branch stays null.
            elseExpr = (CypherExpression)Visit(expressions[exprIndex]);
        }

        return new CaseExpression(caseOperand, whenThenPairs, elseExpr);
    }

    // Helper methods
    private static string GetSymbolText(CypherParser.SymbolContext context)
    {
        var text = context.GetText();
        // Symbols and names both pass through the same backtick stripping, so `my var` and my var
        // resolve to the same identifier.
        return Unescape(text);
    }

    private static string GetNameText(CypherParser.NameContext context)
    {
        var text = context.GetText();
        return Unescape(text);
    }

    private static string Unescape(string text)
    {
        // Remove backticks if present
        if (text.Length >= 2 && text[0] == '`' && text[^1] == '`')
        {
            return text[1..^1];
        }
        return text;
    }

    private static string UnescapeString(string quoted)
    {
        // Text shorter than two characters cannot hold a pair of quotes and is returned as is.
        if (quoted.Length < 2)
        {
            return quoted;
        }

        char quote = quoted[0];
        // The closing quote must match the opening one; otherwise the text, quotes included, is
        // returned untouched.
        if ((quote == '\'' || quote == '"') && quoted[^1] == quote)
        {
            // The order matters: doubled backslashes are parked first so the later rules cannot
            // match inside them. For source 'a\\nb' the \\ is parked, \n then finds no match, and
            // the result is a, one backslash, n, b instead of a newline.
            var content = quoted[1..^1];
            // Process escape sequences
            return content
                .Replace("\\\\", "\0_BACKSLASH_")  // Temporarily replace double backslash
                .Replace("\\'", "'")
                .Replace("\\\"", "\"")
                .Replace("\\n", "\n")
                .Replace("\\t", "\t")
                .Replace("\\r", "\r")
                .Replace("\\b", "\b")
                .Replace("\\f", "\f")
                .Replace("\0_BACKSLASH_", "\\");  // Restore single backslash
        }

        return quoted;
    }
}
