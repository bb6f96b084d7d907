/*
 * Deserializes a JSON array of table query requests using the web defaults (camelCase,
 * case-insensitive names); blank input or a JSON null gives an empty list instead of null.
 */
using System.Text.Json;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Services;

internal static class TableRequestParser
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerOptions.Web);

    internal static IList<GetTableQueryRequest> Parse(string requestsJson)
    {
        if (string.IsNullOrWhiteSpace(requestsJson))
        {
            return new List<GetTableQueryRequest>();
        }

        return JsonSerializer.Deserialize<IList<GetTableQueryRequest>>(requestsJson, Options)
               ?? new List<GetTableQueryRequest>();
    }
}
