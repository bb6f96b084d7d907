/*
 * Maps the hub at /app/subscribe and, depending on configuration, requires the UiAccess policy or
 * allows anonymous connections.
 */
using Selravo.Bridge.Auth;

namespace Selravo.Bridge.Hubs;

public static class UiHubExtensions
{
    public static IEndpointConventionBuilder MapUiHub(
        this IEndpointRouteBuilder builder,
        IConfiguration configuration)
    {
        var endpoint = builder.MapHub<BridgeHub>("/app/subscribe");
        if (AuthExtensions.IsAuthEnabled(configuration))
            endpoint.RequireAuthorization("UiAccess");
        else
            endpoint.AllowAnonymous();
        return endpoint;
    }
}
