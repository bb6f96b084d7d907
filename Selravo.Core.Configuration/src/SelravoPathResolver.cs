namespace Selravo.Core.Configuration;

/// <summary>
/// Where a component keeps its folders (<c>Config</c>, <c>Data</c>, <c>Logs</c>, <c>Settings</c>,
/// <c>Plugins</c>, <c>Certificates</c>): the configured path when one is set, otherwise
/// <c>Selravo/&lt;component&gt;/&lt;folder&gt;</c> under the machine's application data folder
/// (<c>%ProgramData%</c> on Windows; the user's data folder, <c>$XDG_DATA_HOME</c> or
/// <c>~/.local/share</c>, elsewhere).
/// </summary>
public static class SelravoPathResolver
{
    /// <summary>The product folder under the application data root.</summary>
    public const string ProductFolder = "Selravo";

    /// <summary>
    /// The configured path with environment variables expanded and a relative path taken from the
    /// application's folder; the default folder for the component when nothing is configured.
    /// </summary>
    public static string Resolve(string? configured, string component, string folder)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            var expanded = Environment.ExpandEnvironmentVariables(configured.Trim());
            return Path.IsPathRooted(expanded) ? expanded : Path.GetFullPath(expanded, AppContext.BaseDirectory);
        }

        return Path.Combine(DataRoot(), ProductFolder, component, folder);
    }

    /// <summary>The metrics folder, which lives under the component's logs folder.</summary>
    public static string ResolveMetrics(string logsPath) => Path.Combine(logsPath, "Metrics");

    static string DataRoot()
    {
        if (OperatingSystem.IsWindows())
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        return string.IsNullOrEmpty(local) ? Path.Combine(Path.GetTempPath(), "selravo") : local;
    }
}
