using Microsoft.Extensions.Logging;
using Selravo.Core.Auth;

namespace Selravo.Core.Agent.Providers;

/// <summary>
/// Acquires a Pulse token with the two-field client-credentials grant
/// (POST <c>{tokenEndpoint}</c>, no scope field — Pulse's grant is fixed,
/// not scoped, per Documentation/model-catalog.md § 5). A
/// <see cref="PulseClientCredentialsHandler"/> held through Vault's existing
/// Auth factory, never re-implemented.
/// </summary>
public sealed class GageClientCredentialsTokenProvider : IGageTokenProvider
{
    /// <summary>
    /// Passed to the handler as the component label used in its log output.
    /// </summary>
    private const string Component = "Gage";

    private readonly PulseClientCredentialsHandler _handler;

    /// <summary>
    /// A fixed secret is wrapped in a delegate; a null secret is sent as empty.
    /// </summary>
    public GageClientCredentialsTokenProvider(HttpClient httpClient, string? tokenEndpoint, string? clientId, string? clientSecret, ILogger logger, TimeProvider? timeProvider = null)
        : this(httpClient, tokenEndpoint, clientId, () => clientSecret ?? string.Empty, logger, timeProvider)
    {
    }

    /// <summary>
    /// The credential leg's form, resolved fresh on each acquisition. The
    /// <c>[Secrets]</c>-resolution path in GageServiceCollectionExtensions
    /// uses it so a downloaded secret is what gets acquired with — the
    /// delegate reads the same field Vault's own other consumers see
    /// progressively. A production singleton baking the secret value in
    /// once would never acquire a token at all on a triggered deployment.
    /// </summary>
    public GageClientCredentialsTokenProvider(HttpClient httpClient, string? tokenEndpoint, string? clientId, Func<string> clientSecret, ILogger logger, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(clientSecret);
        ArgumentNullException.ThrowIfNull(logger);

        var credentials = new PulseCredentials
        {
            Enabled = true,
            TokenEndpoint = tokenEndpoint,
            ClientId = clientId,
            SecretResolver = () => new ValueTask<string>(clientSecret()),
        };

        _handler = new PulseClientCredentialsHandler(credentials, logger, Component, httpClient, timeProvider);
    }

    /// <summary>
    /// Any caching or refresh of the token is left to the handler.
    /// </summary>
    public Task<string?> GetTokenAsync(CancellationToken ct = default) => _handler.GetTokenAsync(ct);
}
