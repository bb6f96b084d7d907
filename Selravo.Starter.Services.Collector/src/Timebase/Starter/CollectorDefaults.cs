/*
 * Windows folder defaults that the CollectorConfig constructor copies into Config, Data and Logs,
 * on Windows only.
 */
namespace Selravo.Starter;

internal static class CollectorDefaults
{
    public const string ConfigPath = "C:\\ProgramData\\QuaviBex\\Selravo\\Collector\\Config";
    public const string DataPath = "C:\\ProgramData\\QuaviBex\\Selravo\\Collector\\Data";
    public const string LogsPath = "C:\\ProgramData\\QuaviBex\\Selravo\\Collector\\Logs";
}
