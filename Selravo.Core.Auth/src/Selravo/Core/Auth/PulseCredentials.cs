namespace Selravo.Core.Auth;

/// <summary>
/// The client-credentials grant a host presents to Pulse's token endpoint: where to ask, which client
/// asks, and how to read its secret when a token is requested.
/// </summary>
public sealed class PulseCredentials
{
    /// <summary>Whether a token is to be requested at all.</summary>
    public bool Enabled { get; init; }

    /// <summary>The absolute URL the form is posted to, e.g. <c>https://pulse:4542/auth/token</c>.</summary>
    public string? TokenEndpoint { get; init; }

    /// <summary>The OAuth client registered at Pulse.</summary>
    public string? ClientId { get; init; }

    /// <summary>Reads the client secret; called on each token request, so a changed secret is picked up.</summary>
    public Func<ValueTask<string>>? SecretResolver { get; init; }

    /// <summary>Whether a token issued under one secret is dropped once the resolver gives another.</summary>
    public bool SecretChangeInvalidatesCache { get; init; }

    /// <summary>
    /// Whether the secret may be sent to a plain-HTTP token endpoint on another machine. Loopback endpoints
    /// are always allowed.
    /// </summary>
    public bool AllowInsecure { get; init; }

    /// <summary>Whether these credentials can be exchanged for a token.</summary>
    public bool IsUsable =>
        Enabled
        && !string.IsNullOrWhiteSpace(ClientId)
        && SecretResolver is not null
        && Uri.TryCreate(TokenEndpoint, UriKind.Absolute, out var endpoint)
        && (endpoint.Scheme == Uri.UriSchemeHttps
            || endpoint.Scheme == Uri.UriSchemeHttp && (AllowInsecure || endpoint.IsLoopback));

    /// <summary>Credentials for the Pulse at <paramref name="host"/>:<paramref name="port"/>.</summary>
    public static PulseCredentials ForAddress(
        string host,
        int? port,
        bool useTls,
        string clientId,
        Func<ValueTask<string>> secretResolver,
        bool allowInsecure = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);

        var endpoint = new UriBuilder(useTls ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, host, port ?? -1, "/auth/token");
        return new PulseCredentials
        {
            Enabled = true,
            TokenEndpoint = endpoint.Uri.AbsoluteUri,
            ClientId = clientId,
            SecretResolver = secretResolver,
            AllowInsecure = allowInsecure,
        };
    }
}
