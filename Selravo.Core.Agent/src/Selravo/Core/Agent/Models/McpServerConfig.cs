namespace Selravo.Core.Agent.Models;

/// <summary>
/// Describes a single MCP (Model Context Protocol) server that the agent
/// connects to as a client. Varies by <see cref="Transport"/> — <c>"stdio"</c>
/// uses <see cref="Command"/> + <see cref="Args"/> + <see cref="Env"/>;
/// <c>"http"</c> uses <see cref="Endpoint"/>.
/// </summary>
/// <remarks>
/// <para>
/// Configs are loaded by <see cref="McpServerLoader"/> from
/// <c>.agent-runtime/mcp/servers/*.yaml</c> at agent startup. Each enabled
/// server is connected via <see cref="IMcpServerConnector"/>; the tools it
/// advertises are adapted into <see cref="Microsoft.Extensions.AI.AIFunction"/>
/// and merged into the main agent's tool list under
/// <c>mcp__{ServerName}__{ToolName}</c> naming.
/// </para>
/// <para>
/// <b>Trust note:</b> MCP servers run as separate processes with user-level
/// permissions. Only activate servers you trust — the agent has no sandbox
/// over what an MCP subprocess can do on disk or over the network.
/// </para>
/// </remarks>
/// <param name="Name">Stable identifier, used as the namespace prefix (<c>mcp__{Name}__{Tool}</c>).</param>
/// <param name="Transport">
/// <c>"stdio"</c> — spawn <see cref="Command"/> as a subprocess and talk JSON-RPC over stdin/stdout.
/// <c>"http"</c> — connect to <see cref="Endpoint"/> over streamable HTTP.
/// </param>
/// <param name="Endpoint">URL for <c>"http"</c> transport. Ignored for stdio.</param>
/// <param name="Command">Executable path for <c>"stdio"</c> transport. Ignored for http.</param>
/// <param name="Args">Arguments passed to <see cref="Command"/> when using <c>"stdio"</c>.</param>
/// <param name="Env">
/// Environment variables set on the spawned subprocess (stdio only). Use this
/// rather than <c>${VAR}</c> expansion in <see cref="Args"/> — substitution is
/// shell-style and won't fire on Windows cmd.exe. The loader supports a
/// limited <c>${VAR}</c> / <c>${VAR:-default}</c> resolver in
/// <see cref="Endpoint"/> and <see cref="Command"/> (values only, applied
/// after YAML parse, so it's YAML-injection safe).
/// </param>
/// <param name="ToolTimeoutSeconds">
/// Per-call tool execution timeout in seconds. When <c>null</c>, falls back to
/// the built-in default. Long-running MCP tools need this raised.
/// </param>
/// <param name="Auth">
/// Optional auth scheme for HTTP transports. Currently the only recognized value is
/// <see cref="PulseAuthScheme"/> (<c>"pulse"</c>), which makes the agent attach a Pulse
/// OIDC bearer token from its <see cref="IMcpAuthTokenProvider"/>. <c>null</c> = no auth
/// (status quo). Ignored for non-HTTP transports.
/// </param>
public sealed record McpServerConfig(
    string Name,
    string Transport,
    string? Endpoint,
    string? Command,
    IReadOnlyList<string>? Args,
    IReadOnlyDictionary<string, string>? Env,
    double? ToolTimeoutSeconds = null,
    string? Auth = null)
{
    /// <summary>
    /// <see cref="Auth"/> value that attaches a Pulse OIDC bearer token to outbound MCP
    /// HTTP requests. Present on the secured, default-closed personal HTTP MCP cluster
    /// where Pulse acts as the resource server; user-level scope comes from
    /// <see cref="IMcpAuthTokenProvider"/>, not from this string.
    /// </summary>
    public const string PulseAuthScheme = "pulse";
};
