using Microsoft.AspNetCore.Builder;

namespace Selravo.Core.API.OpenApi;

/// <summary>
/// Extension over any endpoint convention builder (<c>RouteGroupBuilder</c>,
/// <c>RouteHandlerBuilder</c>, a group, …) declaring a response description as endpoint
/// metadata, consumed at document-generation time by
/// <see cref="ResponseDescriptionOperationTransformer"/>.
/// </summary>
public static class ResponseDescriptionExtensions
{
    public static TBuilder WithResponseDescription<TBuilder>(
        this TBuilder builder,
        int statusCode,
        string description)
        where TBuilder : IEndpointConventionBuilder
    {
        // Stored as endpoint metadata and read when the OpenAPI document is built; returning the
        // same builder keeps the call chainable.
        builder.WithMetadata(new ResponseDescription(statusCode, description));
        return builder;
    }
}
