namespace Selravo.Core.Host;

/// <summary>
/// A single startup configuration-validation finding: its severity, the
/// configuration key it concerns, and a human-readable message.
/// </summary>
public sealed record ConfigurationFinding(ConfigurationFindingSeverity Severity, string Key, string Message);
