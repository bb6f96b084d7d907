namespace Selravo.Connect.Aveva.PiSystem;

/// <summary>
/// Thrown by <see cref="IPiWebApiClient.PollStreamUpdatesAsync(string,System.Threading.CancellationToken)"/>
/// when the marker has expired — the caller's signal to re-register for a
/// fresh marker.
/// </summary>
public sealed class PiMarkerExpiredException : Exception
{
    /// <summary>
    /// Form used when expiry is detected with no underlying exception.
    /// </summary>
    public PiMarkerExpiredException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the triggering failure as InnerException.
    /// </summary>
    public PiMarkerExpiredException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
