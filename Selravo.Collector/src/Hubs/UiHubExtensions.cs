/*
 * Maps the UI hub and the collector hub at their route constants and puts one gate on both: when
 * configuration enables auth, the endpoint requires the UiAccess policy; otherwise anonymous
 * callers are allowed.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Collector.Auth;

namespace Selravo.Collector.Hubs
{
    public static class UiHubExtensions
    {
        public static IEndpointConventionBuilder MapUiHub(this IEndpointRouteBuilder builder, IConfiguration configuration)
            => Gate(builder.MapHub<UIHub>(CollectorHub.UiRoute), configuration);

        public static IEndpointConventionBuilder MapCollectorHub(this IEndpointRouteBuilder builder, IConfiguration configuration)
            => Gate(builder.MapHub<CollectorHub>(CollectorHub.Route), configuration);

        /// <summary>
        /// Returns the same builder it was given, so callers can chain further conventions.
        /// </summary>
        private static IEndpointConventionBuilder Gate(HubEndpointConventionBuilder hub, IConfiguration configuration)
        {
            if (configuration.IsAuthEnabled()) hub.RequireAuthorization("UiAccess");
            else hub.AllowAnonymous();
            return hub;
        }
    }
}
