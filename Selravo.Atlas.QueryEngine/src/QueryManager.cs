/*
 * Runs Cypher text against one World by building a CypherEngine once and passing each Execute
 * call, parameters and token included, straight to it.
 */
using Selravo.Atlas.QueryEngine.Results;
using Selravo.Atlas.Shared.Model;

namespace Selravo.Atlas.QueryEngine;

public class QueryManager
{
    private readonly CypherEngine _engine;

    public QueryManager(World world)
    {
        _engine = new CypherEngine(world);
    }

    public QueryResult Execute(string cypher, Dictionary<string, object>? parameters = null, CancellationToken ct = default)
    {
        return _engine.Execute(cypher, parameters, ct);
    }
}
