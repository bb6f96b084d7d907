/*
 * String constants for an Atlas record: the "atl_" id prefix and the property names. With these,
 * every reader and writer spells each key the same way.
 */
namespace Selravo.Connect.Migration;

internal static class AtlasRecord
{
    public const string IdPrefix = "atl_";
    public const string NameProperty = "name";
    public const string AliasProperty = "alias";
    public const string DescriptionProperty = "description";
    public const string ConfigProperty = "config";
    public const string HostProperty = "host";
    public const string PortProperty = "port";
    public const string UseTlsProperty = "useTls";
    public const string ReconnectDelayProperty = "reconnectDelaySeconds";
    public const string AuthProperty = "auth";
    public const string AuthModeProperty = "mode";
    public const string AuthClientIdProperty = "clientId";
    public const string AuthClientSecretProperty = "clientSecret";
    public const string AuthIdPProperty = "idP";
}
