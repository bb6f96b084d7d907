namespace Selravo.Core.Agent.Abstractions;

/// <summary>
/// Thrown by an <see cref="IChatClient"/> when the underlying transport (HTTP) reported a
/// failure that the upstream library (Microsoft.Extensions.AI) does not surface in a
/// machine-readable form. Callers should propagate the underlying HTTP status code into AG-UI
/// strongly-typed error codes.
/// </summary>
public sealed class AgentTransportException : Exception
{
    /// <summary>
    /// Gets the HTTP status code, if known (for example 429 for "rate limited").
    /// Null when the upstream library already classified the failure and the underlying
    /// HTTP code is unavailable.
    /// </summary>
    public int? StatusCode { get; }

    /// <summary>
    /// Gets the number of seconds to wait before retrying, if the transport reported one.
    /// Typically populated from the "Retry-After" HTTP header on 429 responses.
    /// </summary>
    public int? RetryAfterSeconds { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentTransportException"/> class.
    /// </summary>
    /// <param name="message">A human-readable description of the error.</param>
    /// <param name="statusCode">The upstream HTTP status code, when known.</param>
    /// <param name="retryAfterSeconds">The suggested retry delay in seconds, when reported.</param>
    /// <param name="innerException">The underlying exception, when available.</param>
    public AgentTransportException(
        string message,
        int? statusCode = null,
        int? retryAfterSeconds = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        // Both values stay null when the transport did not report them; callers must not read null
        // as zero or as success.
        StatusCode = statusCode;
        // RetryAfterSeconds is stored exactly as given, with no range check, so a negative or zero
        // delay passes through unchanged.
        RetryAfterSeconds = retryAfterSeconds;
    }
}
