namespace Selravo.Core.Configuration;

/// <summary>Where a configuration value came from.</summary>
public enum ConfigurationOriginKind
{
    /// <summary>
    /// Zero is Default, so an origin left unset reads as the built-in default.
    /// </summary>
    Default = 0,
    File = 1,
    Environment = 2,
    CommandLine = 3,
    ServiceStarter = 4,
    Derived = 5,
}
