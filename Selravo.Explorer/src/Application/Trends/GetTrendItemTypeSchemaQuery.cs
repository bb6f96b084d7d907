/*
 * Looks up a trend item type by name and returns the JSON schema of its display configuration type
 * as a string, or an entity-not-found failure when the name is unknown or has no registered
 * configuration.
 */
using MediatR;

using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Core.UI.Schema;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Trends.Display;

namespace Selravo.Explorer.Application.Trends;

public sealed record GetTrendItemTypeSchemaQuery(string Type) : IQuery<string>;

internal sealed class GetTrendItemTypeSchemaHandler : IQueryHandler<GetTrendItemTypeSchemaQuery, string>
{
  public Task<Result<string>> Handle(GetTrendItemTypeSchemaQuery request, CancellationToken ct)
  {
    // Case is ignored, and TryParse also accepts numeric text such as "99", which gives an
    // undefined value, so IsDefined rejects it.
    if (!Enum.TryParse<TrendItemType>(request.Type, ignoreCase: true, out var kind) || !Enum.IsDefined(kind))
    {
      return Task.FromResult(Result.Failure<string>(Error.EntityNotFound("TrendItemType", request.Type)));
    }

    // A defined kind can still have no registered configuration type, which gives null.
    var configType = TrendItemDisplayRegistry.Resolve(kind);

    if (configType is null)
    {
      return Task.FromResult(Result.Failure<string>(Error.EntityNotFound("TrendItemType", request.Type)));
    }

    var schema = SchemaGenerator.Generate(configType);
    return Task.FromResult(Result.Success(SchemaJsonSerializer.Serialize(schema)));
  }
}
