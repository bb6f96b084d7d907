/*
 * Requests a parameterized Cypher query on one domain and branch, answered with a QueryResult.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Atlas.QueryEngine.Results;

namespace Selravo.Atlas.Application.V2.Domains.Query;

public record ExecuteCypherQuery(string Domain, string Branch, string Cypher, Dictionary<string, object?> Parameters) : IQuery<QueryResult>;
