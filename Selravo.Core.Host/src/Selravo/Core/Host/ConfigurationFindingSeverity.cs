using Microsoft.Extensions.Configuration;

namespace Selravo.Core.Host;

/// <summary>
/// How serious a <see cref="ConfigurationFinding"/> is.
/// </summary>
public enum ConfigurationFindingSeverity
{
    /// <summary>
    /// A warning does not stop the host.
    /// </summary>
    Warning,
    Error
}
