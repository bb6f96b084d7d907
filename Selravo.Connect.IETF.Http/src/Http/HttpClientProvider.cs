/*
 * Owns one HttpClient over a pooled SocketsHttpHandler, with a timeout set in the constructor;
 * callers share it through Client until Dispose, after which Client throws
 * ObjectDisposedException.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Selravo.Connect.IETF.Http;
using Selravo.Connect.IETF.Http.Config;

namespace Selravo.Connect.IETF.Http.Http;

/// <summary>
/// Shared HttpClient for the plugin - connection pooling enabled, proper disposal.
/// </summary>
internal sealed class HttpClientProvider : IDisposable
{
    private readonly HttpClient _client;
    private bool _disposed;

    public HttpClientProvider(int timeoutSeconds, bool ignoreSslErrors = false)
    {
        // Pooled connections are recycled after ten minutes, so a long-lived client picks up DNS
        // changes; compressed responses are decoded automatically.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            AutomaticDecompression = DecompressionMethods.All,
        };

        if (ignoreSslErrors)
        {
            handler.SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = static (_, _, _, _) => true,
            };
        }

        // The client takes ownership of the handler and disposes it with itself; a timeoutSeconds
        // of 30 cancels any request still running after 30 seconds.
        _client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(timeoutSeconds),
        };
    }

    public HttpClient Client
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _client;
        }
    }

    public void Dispose()
    {
        // A repeated call returns here, so the client is disposed at most once.
        if (_disposed)
            return;
        _disposed = true;
        _client.Dispose();
    }
}
