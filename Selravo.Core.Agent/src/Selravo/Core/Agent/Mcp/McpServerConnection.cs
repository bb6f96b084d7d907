using Microsoft.Extensions.AI;

namespace Selravo.Core.Agent.Mcp;

/// <summary>
/// An open MCP client connection together with the tools the server exposes.
/// </summary>
/// <param name="Client">The underlying MCP client.</param>
/// <param name="Tools">The tools the server exposes.</param>
public sealed record McpServerConnection(IAsyncDisposable Client, IReadOnlyList<AIFunction> Tools);
