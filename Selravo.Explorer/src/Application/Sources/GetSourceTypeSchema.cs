/*
 * Defines a query keyed by a source type name, and a handler that finds the matching plugin
 * module. It then generates a schema for the module's details type and returns that schema
 * serialized as a JSON string.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.UI.Schema;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Application.Sources;

public sealed record GetSourceTypeSchemaQuery(string Type) : IQuery<string>;

internal sealed class GetSourceTypeSchemaHandler(IEnumerable<ISourcePluginModule> modules)
    : IQueryHandler<GetSourceTypeSchemaQuery, string>
{
    public Task<Result<string>> Handle(GetSourceTypeSchemaQuery request, CancellationToken ct)
    {
        // Type names match case-insensitively here, so "alpha" finds "Alpha". The first matching
        // module is used, and a name with no match yields an entity-not-found failure for
        // SourceType.
        var module = modules.FirstOrDefault(m =>
            string.Equals(m.TypeName, request.Type, StringComparison.OrdinalIgnoreCase));

        if (module is null)
            return Task.FromResult<Result<string>>(Result.Failure<string>(Error.EntityNotFound("SourceType", request.Type)));

        var schema = SchemaGenerator.Generate(module.DetailsType);
        var json   = SchemaJsonSerializer.Serialize(schema, false);

        return Task.FromResult(Result.Success(json));
    }
}
