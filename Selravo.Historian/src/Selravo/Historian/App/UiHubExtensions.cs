/*
 * Maps the UI hub at /app/subscribe and, depending on configuration, either requires the UiAccess
 * policy or allows anonymous connections.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Historian.Auth;

namespace Selravo.Historian.App;

public static class UiHubExtensions
{
    public static IEndpointConventionBuilder MapUiHub(
        this IEndpointRouteBuilder builder,
        IConfiguration configuration)
    {
        var hub = builder.MapHub<UIHub>("/app/subscribe");

        if (configuration.IsAuthEnabled())
        {
            hub.RequireAuthorization("UiAccess");
        }
        else
        {
            hub.AllowAnonymous();
        }

        // The builder is returned so callers can add further conventions to the hub endpoint.
        return hub;
    }
}
