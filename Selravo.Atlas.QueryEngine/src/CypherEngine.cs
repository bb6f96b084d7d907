/*
 * Runs Cypher text against the World and returns the rows. Parameters are normalized first. Each
 * distinct query string is parsed and semantically analyzed once and then cached; pushdown is
 * applied with the current parameters and an operator tree is planned. Rows are pulled from the
 * root operator, copying the return columns into the result. When a QueryProfile is supplied it
 * receives per-phase timings in microseconds, along with allocation and GC-collection deltas and
 * world sizes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Selravo.Atlas.QueryEngine.Analysis;
using Selravo.Atlas.QueryEngine.Ast;
using Selravo.Atlas.QueryEngine.Execution;
using Selravo.Atlas.QueryEngine.Parsing;
using Selravo.Atlas.QueryEngine.Planning;
using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.QueryEngine.Results;
using Selravo.Atlas.Shared.Model;
using ExecutionContext = Selravo.Atlas.QueryEngine.Execution.ExecutionContext;

namespace Selravo.Atlas.QueryEngine;

public class CypherEngine
{
    private readonly World _world;
    private readonly IPropertyRetrievalService _propertyRetrieval;
    /// <summary>
    /// Keyed by exact query text only, so parameter-dependent work (pushdown, planning) must happen
    /// per execution. Under concurrent first use, GetOrAdd may run the factory more than once and
    /// keep one result.
    /// </summary>
    private readonly ConcurrentDictionary<string, AnalyzedQuery> _queryCache = new();

    public CypherEngine(World world, IPropertyRetrievalService? propertyRetrieval = null,
        IFunctionRegistry? functionRegistry = null, IExternalDataStore? externalStore = null,
        Shared.Subscriptions.IPropertyChangeBus? propertyChangeBus = null)
    {
        _world = world;
        // When a retrieval service is passed in, the registry, external store and change bus
        // arguments are not used here.
        _propertyRetrieval = propertyRetrieval
            ?? new PropertyRetrievalService(world, externalStore, functionRegistry, propertyChangeBus);
    }

    /// <summary>
    /// The synchronous overloads block on the async path until it completes.
    /// </summary>
    public QueryResult Execute(string cypher, Dictionary<string, object>? parameters = null,
        CancellationToken ct = default)
    {
        return ExecuteAsync(cypher, parameters, ct).GetAwaiter().GetResult();
    }

    public QueryResult Execute(string cypher, Dictionary<string, object>? parameters,
        CancellationToken ct, QueryProfile? profile)
    {
        return ExecuteAsync(cypher, parameters, ct, profile).GetAwaiter().GetResult();
    }

    public Task<QueryResult> ExecuteAsync(string cypher, Dictionary<string, object>? parameters = null,
        CancellationToken ct = default)
    {
        return ExecuteAsync(cypher, parameters, ct, null);
    }

    public async Task<QueryResult> ExecuteAsync(string cypher, Dictionary<string, object>? parameters,
        CancellationToken ct, QueryProfile? profile)
    {
        parameters = NormalizeParameters(parameters);

        // Profiling stopwatches (only allocated when profiling)
        var totalSw = profile != null ? Stopwatch.StartNew() : null;
        // Baselines for the deltas written to the profile after execution.
        long allocBefore = 0, gen0Before = 0, gen1Before = 0, gen2Before = 0;
        if (profile != null)
        {
            allocBefore = GC.GetAllocatedBytesForCurrentThread();
            gen0Before = GC.CollectionCount(0);
            gen1Before = GC.CollectionCount(1);
            gen2Before = GC.CollectionCount(2);
        }

        // Parse and analyze (cached per query text).
        var parseSw = profile != null ? Stopwatch.StartNew() : null;
        var world = _world;
        var analyzed = _queryCache.GetOrAdd(cypher, cypherText =>
        {
            var ast = CypherQueryParser.ParseNode(cypherText);
            var sa = new SemanticAnalyzer(world);
            return sa.Analyze(ast);
        });
        parseSw?.Stop();
        // A Stopwatch tick from Elapsed is 100 ns, so dividing by 10 gives microseconds: 25,000
        // ticks becomes 2,500 µs.
        if (profile != null) profile.ParseAnalyzeUs = parseSw!.Elapsed.Ticks / 10;

        // Plan: apply pushdown to the analyzed query, then plan the result.
        var planSw = profile != null ? Stopwatch.StartNew() : null;
        var planner = new QueryPlanner(_world, parameters);
        // A `with` copy is handed to the planner, so the cached record keeps its own Query
        // reference for later executions with other parameter values.
        var plannerView = analyzed with { Query = ApplyPushdown(analyzed.Query, parameters) };
        var (rootOperator, planCtx) = planner.Plan(plannerView);
        planSw?.Stop();
        if (profile != null) profile.PlanUs = planSw!.Elapsed.Ticks / 10;

        // Execute
        var execSw = profile != null ? Stopwatch.StartNew() : null;
        var executionContext = new ExecutionContext(_world, parameters, ct, _propertyRetrieval);

        // The operator tree is initialized with the slot count from planning before the first
        // MoveNextAsync.
        rootOperator.Init(executionContext, planCtx.SlotCount);

        var data = new List<IReadOnlyList<object?>>();

        while (await rootOperator.MoveNextAsync())
        {
            // Cancellation is checked once per produced row, in addition to whatever the operators
            // check.
            ct.ThrowIfCancellationRequested();

            var row = rootOperator.Current;
            // Extract return columns
            var values = new object?[analyzed.ReturnColumns.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = row[i];
            }
            data.Add(values);
        }

        await rootOperator.DisposeAsync();
        execSw?.Stop();
        if (profile != null) profile.ExecuteUs = execSw!.Elapsed.Ticks / 10;

        // Post-query profile fields
        if (profile != null)
        {
            totalSw!.Stop();
            profile.Cypher = cypher;
            profile.TotalUs = totalSw.Elapsed.Ticks / 10;
            profile.ResultRowCount = data.Count;
            profile.AllocatedBytes = GC.GetAllocatedBytesForCurrentThread() - allocBefore;
            // The differences in collection counts since the baselines are recorded per
            // generation.
            profile.Gen0Collections = GC.CollectionCount(0) - (int)gen0Before;
            profile.Gen1Collections = GC.CollectionCount(1) - (int)gen1Before;
            profile.Gen2Collections = GC.CollectionCount(2) - (int)gen2Before;
            profile.WorldEntityCount = _world.EntityCount;
            profile.WorldEdgeCount = _world.EdgeCount;
        }

        return new QueryResult(analyzed.ReturnColumns, data);
    }

    private static CypherNode ApplyPushdown(CypherNode query, IReadOnlyDictionary<string, object>? parameters)
    {
        // For a union, pushdown is applied to every branch separately; other node kinds pass
        // through unchanged.
        return query switch
        {
            CypherQuery cq => PushdownAnalyzer.Apply(cq, parameters),
            UnionQuery uq => uq with { Branches = uq.Branches
                .Select(b => PushdownAnalyzer.Apply(b, parameters)).ToList() },
            _ => query
        };
    }

    private static Dictionary<string, object>? NormalizeParameters(Dictionary<string, object>? parameters)
    {
        if (parameters == null)
        {
            return null;
        }

        var normalized = new Dictionary<string, object>(parameters.Count);
        foreach (var (key, value) in parameters)
        {
            normalized[key] = NormalizeParameterValue(value);
        }

        return normalized;
    }

    /// <summary>
    /// JsonElement values (for example, from deserialized request bodies) become plain CLR values,
    /// and any other value is returned as is. Integral numbers become long and others double: 3 →
    /// 3L, 3.5 → 3.5, and 1e20 fails TryGetInt64 and becomes a double. Arrays become
    /// List&lt;object?&gt;, objects become Dictionary&lt;string, object?&gt; recursively, and null
    /// or undefined become null.
    /// </summary>
    private static object? NormalizeParameterValue(object? value)
    {
        if (value is not System.Text.Json.JsonElement element)
        {
            return value;
        }

        return element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => element.GetString(),
            System.Text.Json.JsonValueKind.Number => element.TryGetInt64(out var i64) ? (object)i64 : element.GetDouble(),
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Array => element.EnumerateArray()
                .Select(e => NormalizeParameterValue(e))
                .ToList(),
            System.Text.Json.JsonValueKind.Object => element.EnumerateObject()
                .ToDictionary(p => p.Name, p => NormalizeParameterValue(p.Value)),
            _ => null
        };
    }
}
