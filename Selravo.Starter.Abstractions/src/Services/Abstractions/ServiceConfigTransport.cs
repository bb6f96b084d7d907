namespace Selravo.Starter.Services.Abstractions;

/// <summary>
/// How the Starter hands an instance's config to the child process.
/// </summary>
public enum ServiceConfigTransport
{
    /// <summary>Each config value as its own <c>--Section:Key=value</c> argument.</summary>
    PerProperty,

    /// <summary>Nested sections as structured <c>--Section:Key=value</c> arguments.</summary>
    Structured,

    /// <summary>The whole config document through a file named on the command line.</summary>
    WholeConfigViaFile
}
