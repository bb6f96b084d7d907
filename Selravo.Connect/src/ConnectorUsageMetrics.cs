/*
 * Holds one string constant, "Connectors", used as a usage metric name.
 */
namespace Selravo.Connect;

public static class ConnectorUsageMetrics
{
    public const string Connectors = "Connectors";
}
