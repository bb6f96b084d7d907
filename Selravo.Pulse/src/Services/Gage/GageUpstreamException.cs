using System;

namespace Selravo.Pulse.Services.Gage;

/// <summary>
/// Raised by <see cref="IGageUpstream"/> implementations for expected
/// transport and upstream failures. <see cref="FallbackEligible"/>
/// tells whether the failure may be turned into an error response
/// or must propagate instead.
/// </summary>
public sealed class GageUpstreamException : Exception
{
    /// <summary>
    /// statusCode stays null for transport failures that had no HTTP response.
    /// </summary>
    public GageUpstreamException(string message, bool fallbackEligible, int? statusCode = null)
        : base(message)
    {
        FallbackEligible = fallbackEligible;
        StatusCode = statusCode;
    }

    /// <summary>
    /// True when the failure may be answered with an error response.
    /// </summary>
    public bool FallbackEligible { get; }

    /// <summary>The upstream HTTP status, when the failure was an HTTP response.</summary>
    public int? StatusCode { get; }
}
