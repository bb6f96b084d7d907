using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Mcp;

/// <summary>
/// Default <see cref="IMcpServerConnector"/> backed by the official
/// <c>ModelContextProtocol</c> .NET SDK. Builds an <see cref="McpClient"/>
/// from a <see cref="McpServerConfig"/> (http / stdio), calls
/// <see cref="McpClient.ListToolsAsync"/>, and adapts each reported tool
/// into an <see cref="AIFunction"/> whose <c>Name</c> is
/// <c>mcp__{serverName}__{tool.Name}</c> and whose <c>Description</c> is
/// prefixed with <c>[MCP {serverName}]</c> for user visibility.
/// </summary>
public sealed class DefaultMcpServerConnector : IMcpServerConnector
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IMcpAuthTokenProvider? _authTokenProvider;

    /// <summary>
    /// Without a token provider every http server connects anonymously, whatever its Auth setting.
    /// </summary>
    public DefaultMcpServerConnector(ILoggerFactory loggerFactory, IMcpAuthTokenProvider? authTokenProvider = null)
    {
        _loggerFactory = loggerFactory;
        _authTokenProvider = authTokenProvider;
    }

    public async Task<McpServerConnection> ConnectAsync(
        string serverName,
        McpServerConfig config,
        CancellationToken ct)
    {
        var transport = CreateTransport(serverName, config, _loggerFactory, _authTokenProvider);

        // The client performs the MCP initialize handshake before returning, so a dead process or
        // unreachable endpoint surfaces as an exception here rather than at tool call time.
        var client = await McpClient.CreateAsync(transport, clientOptions: null, _loggerFactory, ct)
            .ConfigureAwait(false);

        // The full tool list is fetched once per connection; tools a server adds later are not
        // picked up until a reconnect. A failed or cancelled listing disposes the client, so its
        // stdio subprocess or HTTP session does not outlive the failed connect.
        IList<McpClientTool> tools;
        try
        {
            tools = await client.ListToolsAsync(options: null, ct).ConfigureAwait(false);
        }
        catch
        {
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // McpClientTool : AIFunction. Wrap each to rename (prefix) + update
        // the description. AIFunction.WithName/.WithDescription are the
        // documented public override path (McpClientTool leaves the
        // Name/Description properties non-virtual).
        var wrapped = tools
            .Select(t => t
                .WithName($"mcp__{serverName}__{t.Name}")
                .WithDescription($"[MCP {serverName}] {t.Description}"))
            .ToList();

        // The connection holds the live client, so disposing it ends the stdio subprocess or HTTP
        // session behind the wrapped tools.
        return new McpServerConnection(client, wrapped);
    }

    /// <summary>
    /// Factory for the transport: http or stdio, depending on the server config.
    /// </summary>
    private static IClientTransport CreateTransport(string serverName, McpServerConfig cfg, ILoggerFactory loggerFactory, IMcpAuthTokenProvider? authTokenProvider)
    {
        // Transport names match case-sensitively, so "HTTP" or "Stdio" reach the throwing default
        // arm.
        return cfg.Transport switch
        {
            "http" => CreateHttpTransport(serverName, cfg, loggerFactory, authTokenProvider),
            "stdio" => new StdioClientTransport(new StdioClientTransportOptions
            {
                Name = serverName,
                Command = cfg.Command!,
                Arguments = cfg.Args?.ToArray() ?? [],
                EnvironmentVariables = cfg.Env is null
                    ? null
                    : cfg.Env.ToDictionary(kv => kv.Key, kv => kv.Value),
            }, loggerFactory),
            _ => throw new InvalidOperationException(
                $"Unknown MCP transport '{cfg.Transport}' for server '{serverName}'. " +
                "Expected 'http' or 'stdio'."),
        };
    }

    /// <summary>
    /// Builds the http transport. When the server config declares a known auth scheme
    /// (<see cref="McpServerConfig.PulseAuthScheme"/>), an <see cref="McpAuthDelegatingHandler"/>
    /// is layered onto the HttpClient so an OIDC bearer is attached to every outbound request.
    /// Unauthenticated servers keep the no-custom-HttpClient construction so behavior is unchanged.
    /// </summary>
    private static IClientTransport CreateHttpTransport(
        string serverName, McpServerConfig cfg, ILoggerFactory loggerFactory, IMcpAuthTokenProvider? authTokenProvider)
    {
        // Endpoint is not null-checked; a missing or malformed URL throws from the Uri constructor
        // when connecting.
        var options = new HttpClientTransportOptions
        {
            Endpoint = new Uri(cfg.Endpoint!),
            Name = serverName,
        };

        // Any non-empty Auth value counts as a scheme here, not only "pulse"; the handler receives
        // the whole config to act on it. A missing provider degrades to an anonymous connection
        // instead of failing startup.
        if (string.IsNullOrEmpty(cfg.Auth) || authTokenProvider is null)
        {
            if (!string.IsNullOrEmpty(cfg.Auth))
            {
                // Declared a scheme but no provider is registered — warn loudly rather than
                // silently sending an unauthenticated request to an endpoint that needs a token.
                loggerFactory.CreateLogger<DefaultMcpServerConnector>().LogWarning(
                    "MCP server '{Server}' declares auth '{Scheme}' but no IMcpAuthTokenProvider is registered; connecting anonymously (expect a 401 from a secured endpoint).",
                    serverName, cfg.Auth);
            }

            return new HttpClientTransport(options, loggerFactory);
        }

        var handler = new McpAuthDelegatingHandler(
            authTokenProvider, cfg, loggerFactory.CreateLogger<McpAuthDelegatingHandler>())
        {
            InnerHandler = new HttpClientHandler(),
        };

        var httpClient = new HttpClient(handler);

        // The transport disposes this HttpClient, and with it the auth handler and its inner
        // HttpClientHandler, so neither may be reused elsewhere.
        return new HttpClientTransport(options, httpClient, loggerFactory, ownsHttpClient: true);
    }
}
