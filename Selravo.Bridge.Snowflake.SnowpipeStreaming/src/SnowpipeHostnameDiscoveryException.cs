/*
 * An HTTP status, when known, travels alongside a hostname discovery failure message.
 */
using System.Net;

namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

internal sealed class SnowpipeHostnameDiscoveryException(string message, HttpStatusCode? statusCode = null) : InvalidOperationException(message)
{
    public HttpStatusCode? StatusCode { get; } = statusCode;
}
