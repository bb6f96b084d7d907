/*
 * Builds the list of every trend item type the display registry knows, pairing each lowercased
 * type name with the JSON schema generated for its configuration type.
 */
using MediatR;

using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Shared;
using Selravo.Core.UI.Schema;
using Selravo.Explorer.Trends.Display;

namespace Selravo.Explorer.Application.Trends;

public sealed record GetTrendItemTypesQuery : IQuery<IList<TrendItemTypeResponse>>;

internal sealed class GetTrendItemTypesHandler : IQueryHandler<GetTrendItemTypesQuery, IList<TrendItemTypeResponse>>
{
  public Task<Result<IList<TrendItemTypeResponse>>> Handle(GetTrendItemTypesQuery request, CancellationToken ct)
  {
    var types = TrendItemDisplayRegistry.KnownTypes.Select(type =>
    {
      // The null-forgiving operator relies on each known type resolving to a configuration type.
      var configType = TrendItemDisplayRegistry.Resolve(type)!;
      var key = type.ToString().ToLowerInvariant();
      var schemaJson = SchemaJsonSerializer.Serialize(SchemaGenerator.Generate(configType));
      // The serialized schema string is parsed back so the response holds it as a JSON element
      // rather than as escaped text.
      return new TrendItemTypeResponse(key, System.Text.Json.JsonDocument.Parse(schemaJson).RootElement);
    }).ToList();

    return Task.FromResult(Result.Success<IList<TrendItemTypeResponse>>(types));
  }
}
