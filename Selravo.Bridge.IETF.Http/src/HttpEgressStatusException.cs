using System;
using System.Net;

namespace Selravo.Bridge.IETF.Http;

/// <summary>
/// A non-success answer from the endpoint, or from the token endpoint when
/// <see cref="TokenRequest"/> is set.
/// </summary>
internal sealed class HttpEgressStatusException : InvalidOperationException
{
    /// <summary>
    /// tokenRequest is false for the endpoint's own answers. Classify reads it to pick the
    /// token-endpoint rules.
    /// </summary>
    public HttpEgressStatusException(string message, HttpStatusCode statusCode, bool tokenRequest = false)
        : base(message)
    {
        StatusCode = statusCode;
        TokenRequest = tokenRequest;
    }

    public HttpStatusCode StatusCode { get; }

    public bool TokenRequest { get; }
}
