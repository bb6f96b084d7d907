using Selravo.Core.Agent.Models;
using ModelContextProtocol.Client;

namespace Selravo.Core.Agent.Mcp;

/// <summary>
/// Establishes ONE MCP server connection from its <see cref="McpServerConfig"/> — transport selection
/// (stdio or streamable HTTP) and, for HTTP, bearer-token resolution + SSRF gate + a held client-of-clients
/// — plus the tool-collision filter and the closure that disposes every resource BOTH transports create
/// (stdio: copied env / headers path / temp file / the client; HTTP: the held <see cref="HttpClient"/> and
/// client). Shared by the eager-connect path (startup/reload warm) and the lazy per-server
/// <see cref="McpServerConnection"/>, so a server connects — or reconnects — identically either way.
/// </summary>
/// <remarks>
/// Seam (APR-04): consumed by <see cref="McpConnectionRegistry"/> and the test project. No sane-host mode —
/// MCP connect is always-on host-wide infrastructure.
/// </remarks>
public interface IMcpServerConnector
{
    /// <summary>
    /// Connects the server named <paramref name="serverName"/> described by <paramref name="config"/>.
    /// The caller has already validated <paramref name="serverName"/>. Throws on any connect failure —
    /// the caller maps the throw to per-server graceful degradation (REQ-023).
    /// </summary>
    Task<McpServerConnection> ConnectAsync(string serverName, McpServerConfig config, CancellationToken ct);
}
