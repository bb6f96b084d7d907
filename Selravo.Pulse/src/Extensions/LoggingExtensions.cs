using Microsoft.Extensions.Logging;

namespace Selravo.Pulse.Extensions;

/// <summary>
/// Logging helpers for the sign-in endpoints.
/// </summary>
public static class LoggingExtensions
{
    /// <summary>
    /// Strips line breaks from user-supplied text before it is logged, so a value cannot forge
    /// extra log lines.
    /// </summary>
    public static string SanitizeLogInput(this string? value) =>
        (value ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);

    /// <summary>Logs a sign-in attempt at information level.</summary>
    public static void InformationLogin(this ILogger logger, string message) =>
        logger.LogInformation("{Login}", message);
}
