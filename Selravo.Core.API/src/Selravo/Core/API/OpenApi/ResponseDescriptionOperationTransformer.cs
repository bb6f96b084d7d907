using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.OpenApi;

namespace Selravo.Core.API.OpenApi;

/// <summary>
/// Stamps each endpoint's <see cref="ResponseDescription"/> metadata onto the generated
/// OpenAPI spec's matching response, if the endpoint was declared with one.
/// </summary>
public sealed class ResponseDescriptionOperationTransformer : IOpenApiOperationTransformer
{
    public Task TransformAsync(
        OpenApiOperation operation,
        OpenApiOperationTransformerContext context,
        CancellationToken cancellationToken)
    {
        // With two declarations for one status code, the later one in metadata order wins.
        foreach (var declared in context.Description.ActionDescriptor.EndpointMetadata
                     .OfType<ResponseDescription>())
        {
            // Keys are status-code strings such as "404"; a declared code the operation lacks is
            // skipped, not added.
            if (operation.Responses.TryGetValue(declared.StatusCode.ToString(), out var response) &&
                response is not null)
            {
                response.Description = declared.Description;
            }
        }

        return Task.CompletedTask;
    }
}
