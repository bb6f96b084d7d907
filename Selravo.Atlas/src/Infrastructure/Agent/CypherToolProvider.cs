/*
 * Turns one agent tool call into an ExecuteCypherQuery request and sends it through MediatR's
 * ISender, which is taken from a fresh DI scope that is disposed after each call. The query always
 * runs against the branch that ResolveBranch takes from the execution context, never one chosen by
 * the caller. A failed result comes back as an "ERROR:" line, and a successful one as a plain-text
 * table for the model to read.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using MediatR;
using Selravo.Core.Agent.Abstractions;
using Selravo.Atlas.QueryEngine.Execution;
using Selravo.Atlas.QueryEngine.Results;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// Exposes Cypher graph-query execution as an in-process agent tool.
/// </summary>
public class CypherToolProvider(IServiceScopeFactory scopeFactory, IAgentExecutionContext executionContext) : IToolProvider
{
	public string Name => nameof(CypherToolProvider);

	public IEnumerable<AITool> GetTools()
	{
		// The tool name is the method name, so the agent calls it as ExecuteCypherQuery.
		yield return AIFunctionFactory.Create(ExecuteCypherQuery, nameof(ExecuteCypherQuery));
	}

	[Description("Execute a Cypher query against a compiled domain. The domain must be compiled first.\r\n" +
				 "Returns query results as a table with columns and rows. Use the optional parameters\r\n" +
				 "map to bind values ($name-style placeholders in the query text) instead of\r\n" +
				 "string-splicing literals into the Cypher — e.g. cypher:\r\n" +
				 "'MATCH (n:Pump) WHERE n.serialNumber = $serial RETURN n.Uri' with\r\n" +
				 "parameters: {\"serial\": \"SN-1234\"}.")]
	private async Task<string> ExecuteCypherQuery(
		[Description("Domain name")] string domain,
		[Description("Cypher query string (e.g., 'MATCH (n) RETURN n.Uri, n.typeId LIMIT 10')")] string cypher,
		[Description("Optional map of parameter name to bound value for $name-style placeholders in the query.")] Dictionary<string, object>? parameters = null)
	{
		// The request type is fully qualified because it has the same name as this method; the
		// branch is resolved again on every call.
		var result = await SendQuery<QueryResult>(
			new Selravo.Atlas.Application.V2.Domains.Query.ExecuteCypherQuery(domain, ResolveBranch(), cypher, parameters));

		// A failure is returned as text rather than thrown, so the agent sees the error message
		// and can react to it.
		if (!result.IsSuccess)
			return $"ERROR: {result.Error!.Message}";

		var queryResult = result.Value;
		return FormatAsTable(queryResult);
	}

	private async Task<Result<TValue>> SendQuery<TValue>(IRequest<Result<TValue>> query)
	{
		// The `using` keeps the scope and its services alive until the awaited Send finishes, then
		// disposes them.
		using var scope = scopeFactory.CreateScope();
		var sender = scope.ServiceProvider.GetRequiredService<ISender>();
		return await sender.Send(query);
	}

	/// <summary>
	/// Resolves which branch a query runs against from where the conversation
	/// is happening, since the tool carries no branch of its own.
	/// </summary>
	private string ResolveBranch()
	{
		return AgentBranchScope.RequireBranch(executionContext);
	}

	/// <summary>
	/// Formats query results as a text table for LLM consumption.
	/// </summary>
	private static string FormatAsTable(QueryResult result)
	{
		if (result.Columns.Count == 0)
			return "Query returned no columns.";

		var header = string.Join(" | ", result.Columns);
		// Each column gets at least four dashes: "n.Uri" gives "-----" and "id" gives "----".
		// Header and cells are not padded, so columns need not line up.
		var separator = string.Join("-+-", result.Columns.Select(c => new string('-', Math.Max(c.Length, 4))));
		var rows = result.Data.Select(row =>
			string.Join(" | ", row.Select(CypherValues.ToDisplayString)));

		// With zero rows the output is the header, the separator, two empty lines, then "(0
		// rows)".
		return $"{header}\n{separator}\n{string.Join("\n", rows)}\n\n({result.Data.Count} rows)";
	}
}
