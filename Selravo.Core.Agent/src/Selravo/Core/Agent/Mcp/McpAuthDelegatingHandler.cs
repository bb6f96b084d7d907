using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Mcp;

/// <summary>
/// HTTP handler that requests a bearer token for the configured MCP server and stamps it onto
/// the Authorization header. When no token can be acquired, the request goes out unauthenticated
/// and a warning is logged.
/// </summary>
public sealed class McpAuthDelegatingHandler : DelegatingHandler
{
    private readonly IMcpAuthTokenProvider _tokenProvider;
    private readonly McpServerConfig _config;
    private readonly ILogger _logger;

    public McpAuthDelegatingHandler(
        IMcpAuthTokenProvider tokenProvider,
        McpServerConfig config,
        ILogger logger)
    {
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Token is requested per send.
        var token = await _tokenProvider.GetTokenAsync(_config, cancellationToken).ConfigureAwait(false);

        if (!string.IsNullOrEmpty(token))
        {
            // Any Authorization header already on the request is overwritten.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        else
        {
            _logger.LogWarning(
                "MCP server '{Server}' declares auth '{Scheme}' but no bearer token could be acquired; the request goes out unauthenticated and the server's 401 is the expected failure.",
                _config.Name,
                _config.Auth);
        }

        // The request is still sent without a token, so the server's own rejection shows up as the
        // failure and the client does not throw.
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}
