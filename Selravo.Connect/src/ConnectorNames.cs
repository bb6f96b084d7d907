/*
 * Fixed names: Product labels instance details, and Component keys path resolution.
 */
namespace Selravo.Connect;

public static class ConnectorNames
{
    public const string Product = "Connect";
    public const string Component = "Connector";
}
