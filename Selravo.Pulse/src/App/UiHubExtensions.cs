/*
 * Serves UIHub at /app/subscribe and requires the UiAccess policy for every connection.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace Selravo.Pulse.App;

public static class UiHubExtensions
{
    public static IEndpointConventionBuilder MapUiHub(this IEndpointRouteBuilder builder) =>
        builder.MapHub<UIHub>("/app/subscribe").RequireAuthorization("UiAccess");
}
