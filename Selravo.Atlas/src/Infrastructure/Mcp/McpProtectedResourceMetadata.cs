using Microsoft.AspNetCore.Http;

namespace Selravo.Atlas.Infrastructure.Mcp;

/// <summary>
/// OAuth 2.0 protected-resource metadata (RFC 9728) of the <c>/mcp</c> endpoint: where an MCP
/// client finds it, as named in the bearer challenge's <c>resource_metadata</c> parameter.
/// </summary>
public static class McpProtectedResourceMetadata
{
    /// <summary>Well-known path of the metadata document for the <c>/mcp</c> resource.</summary>
    public const string Path = "/.well-known/oauth-protected-resource/mcp";

    /// <summary>Absolute metadata URL on the host and path base the request came in on.</summary>
    public static string MetadataUrl(HttpRequest request) =>
        $"{request.Scheme}://{request.Host}{request.PathBase}{Path}";
}
