/*
 * Receives a plugin's connection outcomes; SettingsApplied does nothing unless overridden, and the
 * shared null reporter, which the context hands out by default, discards every report.
 */
namespace Selravo.Core.Plugins.Abstractions;

public interface IPluginConnectionReporter
{
    void Report(PluginConnectionResult result);

    void SettingsApplied() { }
}

public sealed class NullPluginConnectionReporter : IPluginConnectionReporter
{
    public static readonly NullPluginConnectionReporter Instance = new();
    private NullPluginConnectionReporter() { }
    public void Report(PluginConnectionResult result) { }
}
