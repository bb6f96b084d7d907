using System;
using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine.Execution;

internal static class CaseHelper
{
    /// <summary>
    /// Evaluates a CASE expression. If subject is non-null, simple CASE (subject = whenValue).
    /// If subject is null, searched CASE (boolean WHEN conditions).
    /// </summary>
    public static object EvaluateCase(
        Func<Row, ExecutionContext, object>? subjectDelegate,
        Func<Row, ExecutionContext, object>[] whenDelegates,
        Func<Row, ExecutionContext, object>[] thenDelegates,
        Func<Row, ExecutionContext, object>? elseDelegate,
        Row row, ExecutionContext ctx)
    {
        // The subject is evaluated once, before any WHEN, so every branch compares against the
        // same value.
        var subjectValue = subjectDelegate is not null ? subjectDelegate(row, ctx) : null;

        for (var i = 0; i < whenDelegates.Length; i++)
        {
            var whenValue = whenDelegates[i](row, ctx);

            bool match;
            // In the searched form only a boolean true matches, so a null or non-boolean WHEN
            // result falls through to the next branch.
            if (subjectDelegate is not null)
            {
                // Simple CASE: compare subject = whenValue
                match = ComparisonHelper.Equal(subjectValue, whenValue);
            }
            else
            {
                // Searched CASE: WHEN is a boolean expression
                match = whenValue is bool b && b;
            }

            if (match)
            {
                // The THEN at the same index as the first matching WHEN is returned, and later
                // WHENs are never evaluated. thenDelegates must be at least as long as
                // whenDelegates.
                return thenDelegates[i](row, ctx);
            }
        }

        // No match — evaluate ELSE or default to null
        return elseDelegate is not null ? elseDelegate(row, ctx) : null;
    }
}
