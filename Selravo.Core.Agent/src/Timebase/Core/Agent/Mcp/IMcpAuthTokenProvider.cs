using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Mcp;

/// <summary>
/// Resolves the bearer token a remote MCP server's definition names via <c>auth_token_env</c>, read from
/// the HOST's environment at connect/reconnect time. The credential never lives in the MANIFEST (APR-01)
/// — no <c>api_token</c> key, and <c>auth_token_env</c> resolves dynamically against THIS process, the
/// same posture <c>api_key_env</c> uses for model credentials.
/// </summary>
public interface IMcpAuthTokenProvider
{
    /// <summary>
    /// The resolved token, or <c>null</c> when <c>auth_token_env</c> is absent or unset at the host —
    /// satisfiable later in the session with no restart, since it is re-read on every connect.
    /// </summary>
    Task<string?> GetTokenAsync(McpServerConfig config, CancellationToken ct = default);
}
