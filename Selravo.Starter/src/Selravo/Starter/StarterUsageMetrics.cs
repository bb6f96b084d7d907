namespace Selravo.Starter;

/// <summary>
/// Usage-metric names published by the Starter. Per-service names are built from a prefix and the
/// service id; All lists the fixed names.
/// </summary>
public static class StarterUsageMetrics
{
    public const string Running = "Services:Running";
    public const string Configured = "Services:Configured";
    public const string Suspended = "Services:Suspended";
    public const string ExitsPrefix = "Exits:";
    public const string StartFailuresPrefix = "StartFailures:";
    public const string UptimePrefix = "Uptime:";

    public static string ExitsOf(string serviceId) => ExitsPrefix + serviceId;

    public static string StartFailuresOf(string serviceId) => StartFailuresPrefix + serviceId;

    public static string UptimeOf(string serviceId) => UptimePrefix + serviceId;

    public static readonly IReadOnlyList<string> All = [Running, Configured, Suspended];
}
