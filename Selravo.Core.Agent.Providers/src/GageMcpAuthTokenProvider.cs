using Selravo.Core.Agent.Mcp;
using Selravo.Core.Agent.Models;

namespace Selravo.Core.Agent.Providers;

/// <summary>
/// <see cref="IMcpAuthTokenProvider"/> implementation that delegates to
/// <see cref="IGageTokenProvider"/> — the same Pulse token seam Gage's upstream
/// LLM calls use. Conforms to ADR-0007: only <c>auth: "pulse"</c>
/// entries get a token; <c>auth: "apikey"</c> and <c>null</c> get none.
/// </summary>
public sealed class GageMcpAuthTokenProvider : IMcpAuthTokenProvider
{
    private readonly IGageTokenProvider _inner;

    public GageMcpAuthTokenProvider(IGageTokenProvider inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public Task<string?> GetTokenAsync(McpServerConfig config, CancellationToken ct = default)
    {
        // The comparison is exact and case-sensitive, so "Pulse" or a null Auth also gets no
        // token.
        if (config.Auth != "pulse")
        {
            return Task.FromResult<string?>(null);
        }

        return _inner.GetTokenAsync(ct);
    }
}
