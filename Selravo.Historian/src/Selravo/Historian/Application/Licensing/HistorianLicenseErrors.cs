using Selravo.Core.Domain.Abstractions;

namespace Selravo.Historian.Application.Licensing;

/// <summary>
/// Historian's licence <see cref="Error"/> factories.
/// </summary>
public static class HistorianLicenseErrors
{
    /// <summary>
    /// This install's licence has lapsed, so data egress is refused.
    /// </summary>
    public static Error Lapsed() =>
        new(
            "Error.LicenseLapsed",
            "This Historian's licence has lapsed, so data egress is refused. Data is still being " +
            "stored and nothing has been lost; renew the licence to restore access.",
            ErrorType.Forbidden);
}
