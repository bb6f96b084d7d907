using Microsoft.Extensions.Logging;
using Selravo.Core.Auth;

namespace Selravo.Historian.Client;

/// <summary>
/// Signs the client's requests with a Pulse token for the connection's sign-in, resolved from
/// <see cref="ClientConfig.Auth"/> (and the host's own identity for This host) on every token
/// request, so edited settings apply without rebuilding the client.
/// </summary>
internal sealed class TokenHandler : DelegatingHandler
{
    private readonly PulseClientCredentialsHandler _credentials;
    private readonly Lazy<HttpMessageInvoker> _signed;

    public TokenHandler(
        ClientConfig clientConfig,
        ILogger logger,
        string component,
        Func<PulseHostIdentity?>? hostIdentity,
        ClientConnectionName? connection)
    {
        var name = connection?.Name ?? component;
        _credentials = new PulseClientCredentialsHandler(
            () => ConnectionAuthResolver.Resolve(
                clientConfig.Auth.ToBlock(),
                hostIdentity?.Invoke(),
                string.Empty,
                name,
                connection?.Page),
            logger,
            name);

        // The credentials handler signs each request and passes it on to this handler's inner
        // handler, which the client sets before its first request.
        _signed = new Lazy<HttpMessageInvoker>(() =>
        {
            _credentials.InnerHandler = InnerHandler;
            return new HttpMessageInvoker(_credentials, disposeHandler: false);
        });
    }

    /// <summary>The token to send now; null when the sign-in sends none.</summary>
    public Task<string?> GetTokenAsync(CancellationToken cancellationToken = default)
        => _credentials.GetTokenAsync(cancellationToken);

    /// <summary>What the connection's sign-in resolves to now.</summary>
    public ConnectionAuthResult CurrentResult() => _credentials.CurrentResult();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => _signed.Value.SendAsync(request, cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _credentials.Dispose();
        }

        base.Dispose(disposing);
    }
}
