/*
 * Defines a query keyed by a source type name, and a handler that returns a JSON string of default
 * values. The defaults are built from the fields of the schema generated for that type's details
 * class.
 */
using System.Text.Json.Nodes;
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.UI.Schema;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Application.Sources;

public sealed record GetSourceTypeDefaultsQuery(string Type) : IQuery<string>;

internal sealed class GetSourceTypeDefaultsHandler(IEnumerable<ISourcePluginModule> modules)
    : IQueryHandler<GetSourceTypeDefaultsQuery, string>
{
    public Task<Result<string>> Handle(GetSourceTypeDefaultsQuery request, CancellationToken ct)
    {
        // Matching here is ordinal and case-sensitive, unlike the schema query, so "alpha" does
        // not find a module named "Alpha". If several modules share a type name, the first one
        // wins.
        var module = modules.FirstOrDefault(m =>
            string.Equals(m.TypeName, request.Type, System.StringComparison.Ordinal));

        if (module is null)
            return Task.FromResult<Result<string>>(
                Result.Failure<string>(Error.EntityNotFound("SourceType", request.Type)));

        var schema   = SchemaGenerator.Generate(module.DetailsType);
        var defaults = SchemaDefaults.Build(schema.Fields);
        return Task.FromResult(Result.Success(defaults.ToJsonString()));
    }
}
