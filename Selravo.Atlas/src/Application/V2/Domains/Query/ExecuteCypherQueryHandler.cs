/*
 * Runs a Cypher query against the compiled world cached for a branch and domain, returning the
 * engine's result unchanged. A missing cache entry yields a "Query.NotCompiled" failure before any
 * execution; otherwise known exception types map to distinct error codes, while cancellation
 * propagates to the caller.
 */
using MediatR;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.QueryEngine.Analysis;
using Selravo.Atlas.QueryEngine.Parsing;
using Selravo.Atlas.QueryEngine.Results;

namespace Selravo.Atlas.Application.V2.Domains.Query;

internal sealed class ExecuteCypherQueryHandler
    : IQueryHandler<ExecuteCypherQuery, QueryResult>
{
    private readonly IWorldCache _worldCache;

    public ExecuteCypherQueryHandler(IWorldCache worldCache) => _worldCache = worldCache;

    public Task<Result<QueryResult>> Handle(
        ExecuteCypherQuery request,
        CancellationToken ct)
    {
        var cached = _worldCache.Get(request.Branch, request.Domain);
        // A null entry means no compiled world exists for this branch and domain, so the query
        // never reaches an engine.
        if (cached is null)
        {
            return Task.FromResult(Result.Failure<QueryResult>(new Error(
                "Query.NotCompiled",
                $"Domain '{request.Domain}' on branch '{request.Branch}' has not been compiled. " +
                $"Call PUT /api/v1/branches/{request.Branch}/domains/{request.Domain}/world first.",
                ErrorType.Failure)));
        }

        try
        {
            // Execution runs synchronously with the token passed through, and its result is
            // wrapped with Task.FromResult.
            var result = cached.Engine.Execute(request.Cypher, request.Parameters, ct);
            return Task.FromResult(Result.Success(result));
        }
        catch (CypherSyntaxException ex)
        {
            return Task.FromResult(Result.Failure<QueryResult>(new Error(
                "Query.SyntaxError", ex.Message, ErrorType.Failure)));
        }
        catch (NotSupportedException ex)
        {
            return Task.FromResult(Result.Failure<QueryResult>(new Error(
                "Query.Unsupported", ex.Message, ErrorType.Failure)));
        }
        catch (SemanticException ex)
        {
            // A problem with the query, not a server fault.
            return Task.FromResult(Result.Failure<QueryResult>(new Error(
                "Query.SemanticError", ex.Message, ErrorType.Failure)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Unrecognized errors are reported as ErrorType.Problem, unlike the query-caused
            // failures above; OperationCanceledException and its subtypes fail this filter and
            // rethrow.
            return Task.FromResult(Result.Failure<QueryResult>(new Error(
                "Query.ExecutionError", ex.Message, ErrorType.Problem)));
        }
    }
}
