using System.CodeDom.Compiler;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

/// <summary>
/// Visitor over the parse tree produced by <see cref="CypherParser"/>.
/// </summary>
/// <typeparam name="Result">The return type of the visit operation.</typeparam>
[GeneratedCode("ANTLR", "4.13.1")]
[CLSCompliant(false)]
public interface ICypherParserVisitor<Result> : IParseTreeVisitor<Result>
{
    Result VisitScript([NotNull] CypherParser.ScriptContext context);
    Result VisitQuery([NotNull] CypherParser.QueryContext context);
    Result VisitRegularQuery([NotNull] CypherParser.RegularQueryContext context);
    Result VisitSingleQuery([NotNull] CypherParser.SingleQueryContext context);
    Result VisitStandaloneCall([NotNull] CypherParser.StandaloneCallContext context);
    Result VisitReturnSt([NotNull] CypherParser.ReturnStContext context);
    Result VisitWithSt([NotNull] CypherParser.WithStContext context);
    Result VisitSkipSt([NotNull] CypherParser.SkipStContext context);
    Result VisitLimitSt([NotNull] CypherParser.LimitStContext context);
    Result VisitProjectionBody([NotNull] CypherParser.ProjectionBodyContext context);
    Result VisitProjectionItems([NotNull] CypherParser.ProjectionItemsContext context);
    Result VisitProjectionItem([NotNull] CypherParser.ProjectionItemContext context);
    Result VisitOrderItem([NotNull] CypherParser.OrderItemContext context);
    Result VisitOrderSt([NotNull] CypherParser.OrderStContext context);
    Result VisitSinglePartQ([NotNull] CypherParser.SinglePartQContext context);
    Result VisitMultiPartQ([NotNull] CypherParser.MultiPartQContext context);
    Result VisitMatchSt([NotNull] CypherParser.MatchStContext context);
    Result VisitUnwindSt([NotNull] CypherParser.UnwindStContext context);
    Result VisitReadingStatement([NotNull] CypherParser.ReadingStatementContext context);
    Result VisitUpdatingStatement([NotNull] CypherParser.UpdatingStatementContext context);
    Result VisitDeleteSt([NotNull] CypherParser.DeleteStContext context);
    Result VisitRemoveSt([NotNull] CypherParser.RemoveStContext context);
    Result VisitRemoveItem([NotNull] CypherParser.RemoveItemContext context);
    Result VisitQueryCallSt([NotNull] CypherParser.QueryCallStContext context);
    Result VisitQueryCallBlockSt([NotNull] CypherParser.QueryCallBlockStContext context);
    Result VisitParenExpressionChain([NotNull] CypherParser.ParenExpressionChainContext context);
    Result VisitYieldItems([NotNull] CypherParser.YieldItemsContext context);
    Result VisitYieldItem([NotNull] CypherParser.YieldItemContext context);
    Result VisitMergeSt([NotNull] CypherParser.MergeStContext context);
    Result VisitMergeAction([NotNull] CypherParser.MergeActionContext context);
    Result VisitSetSt([NotNull] CypherParser.SetStContext context);
    Result VisitSetItem([NotNull] CypherParser.SetItemContext context);
    Result VisitNodeLabels([NotNull] CypherParser.NodeLabelsContext context);
    Result VisitCreateSt([NotNull] CypherParser.CreateStContext context);
    Result VisitPatternWhere([NotNull] CypherParser.PatternWhereContext context);
    Result VisitWhere([NotNull] CypherParser.WhereContext context);
    Result VisitPattern([NotNull] CypherParser.PatternContext context);
    Result VisitExpression([NotNull] CypherParser.ExpressionContext context);
    Result VisitXorExpression([NotNull] CypherParser.XorExpressionContext context);
    Result VisitAndExpression([NotNull] CypherParser.AndExpressionContext context);
    Result VisitNotExpression([NotNull] CypherParser.NotExpressionContext context);
    Result VisitComparisonExpression([NotNull] CypherParser.ComparisonExpressionContext context);
    Result VisitComparisonSigns([NotNull] CypherParser.ComparisonSignsContext context);
    Result VisitAddSubExpression([NotNull] CypherParser.AddSubExpressionContext context);
    Result VisitMultDivExpression([NotNull] CypherParser.MultDivExpressionContext context);
    Result VisitPowerExpression([NotNull] CypherParser.PowerExpressionContext context);
    Result VisitUnaryAddSubExpression([NotNull] CypherParser.UnaryAddSubExpressionContext context);
    Result VisitAtomicExpression([NotNull] CypherParser.AtomicExpressionContext context);
    Result VisitListExpression([NotNull] CypherParser.ListExpressionContext context);
    Result VisitStringExpression([NotNull] CypherParser.StringExpressionContext context);
    Result VisitStringExpPrefix([NotNull] CypherParser.StringExpPrefixContext context);
    Result VisitNullExpression([NotNull] CypherParser.NullExpressionContext context);
    Result VisitClassExpression([NotNull] CypherParser.ClassExpressionContext context);
    Result VisitPropertyOrLabelExpression([NotNull] CypherParser.PropertyOrLabelExpressionContext context);
    Result VisitPropertyExpression([NotNull] CypherParser.PropertyExpressionContext context);
    Result VisitPatternPart([NotNull] CypherParser.PatternPartContext context);
    Result VisitPatternElem([NotNull] CypherParser.PatternElemContext context);
    Result VisitPatternElemChain([NotNull] CypherParser.PatternElemChainContext context);
    Result VisitProperties([NotNull] CypherParser.PropertiesContext context);
    Result VisitNodePattern([NotNull] CypherParser.NodePatternContext context);
    Result VisitAtom([NotNull] CypherParser.AtomContext context);
    Result VisitLhs([NotNull] CypherParser.LhsContext context);
    Result VisitRelationshipPattern([NotNull] CypherParser.RelationshipPatternContext context);
    Result VisitRelationDetail([NotNull] CypherParser.RelationDetailContext context);
    Result VisitRelationshipTypes([NotNull] CypherParser.RelationshipTypesContext context);
    Result VisitUnionSt([NotNull] CypherParser.UnionStContext context);
    Result VisitSubqueryExist([NotNull] CypherParser.SubqueryExistContext context);
    Result VisitInvocationName([NotNull] CypherParser.InvocationNameContext context);
    Result VisitFunctionInvocation([NotNull] CypherParser.FunctionInvocationContext context);
    Result VisitParenthesizedExpression([NotNull] CypherParser.ParenthesizedExpressionContext context);
    Result VisitFilterWith([NotNull] CypherParser.FilterWithContext context);
    Result VisitPatternComprehension([NotNull] CypherParser.PatternComprehensionContext context);
    Result VisitRelationshipsChainPattern([NotNull] CypherParser.RelationshipsChainPatternContext context);
    Result VisitListComprehension([NotNull] CypherParser.ListComprehensionContext context);
    Result VisitFilterExpression([NotNull] CypherParser.FilterExpressionContext context);
    Result VisitCountAll([NotNull] CypherParser.CountAllContext context);
    Result VisitExpressionChain([NotNull] CypherParser.ExpressionChainContext context);
    Result VisitCaseExpression([NotNull] CypherParser.CaseExpressionContext context);
    Result VisitParameter([NotNull] CypherParser.ParameterContext context);
    Result VisitLiteral([NotNull] CypherParser.LiteralContext context);
    Result VisitRangeLit([NotNull] CypherParser.RangeLitContext context);
    Result VisitBoolLit([NotNull] CypherParser.BoolLitContext context);
    Result VisitNumLit([NotNull] CypherParser.NumLitContext context);
    Result VisitStringLit([NotNull] CypherParser.StringLitContext context);
    Result VisitCharLit([NotNull] CypherParser.CharLitContext context);
    Result VisitListLit([NotNull] CypherParser.ListLitContext context);
    Result VisitMapLit([NotNull] CypherParser.MapLitContext context);
    Result VisitMapPair([NotNull] CypherParser.MapPairContext context);
    Result VisitName([NotNull] CypherParser.NameContext context);
    Result VisitSymbol([NotNull] CypherParser.SymbolContext context);
    Result VisitReservedWord([NotNull] CypherParser.ReservedWordContext context);
}
