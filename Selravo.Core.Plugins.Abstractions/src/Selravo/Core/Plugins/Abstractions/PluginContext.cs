using Microsoft.Extensions.Logging;

namespace Selravo.Core.Plugins.Abstractions;

/// <summary>What a running plugin instance is handed: an identity, a logger, a health reporter.</summary>
public interface IPluginContext
{
    string Id { get; }
    ILoggerFactory LoggerFactory { get; }
    IPluginHealthReporter Health { get; }
    /// <summary>
    /// Defaults to a reporter that drops every report, so a context that never sets one still
    /// works.
    /// </summary>
    IPluginConnectionReporter Connection => NullPluginConnectionReporter.Instance;
}

/// <summary>
/// Stands in where health is not tracked; both calls do nothing.
/// </summary>
public sealed class NullPluginHealthReporter : IPluginHealthReporter
{
    public static readonly NullPluginHealthReporter Instance = new();
    private NullPluginHealthReporter() { }
    public void ReportUnhealthy(string reason) { }
    public void ReportHealthy() { }
}
