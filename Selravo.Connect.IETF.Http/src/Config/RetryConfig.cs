/*
 * Retry limits, defaulting to three attempts and a two-second delay.
 */
namespace Selravo.Connect.IETF.Http.Config;

internal sealed class RetryConfig
{
    public int MaxAttempts { get; set; } = 3;
    public int DelaySeconds { get; set; } = 2;
}
