/*
 * Holds the route path used for the app's UI hub subscription.
 */
namespace Selravo.Starter.Hubs;

public static class HubRoutes
{
    public const string App = "/app/subscribe";
}
