namespace Selravo.Core.Agent.Providers;

/// <summary>
/// Supplies the bearer token sent on Gage's model-catalog request to Pulse.
/// </summary>
public interface IGageTokenProvider
{
    /// <summary>
    /// May return null or empty when no token can be acquired.
    /// </summary>
    Task<string?> GetTokenAsync(CancellationToken ct = default);
}
