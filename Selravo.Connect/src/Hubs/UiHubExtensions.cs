using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Selravo.Connect.Auth;

namespace Selravo.Connect.Hubs;

public static class UiHubExtensions
{
  // The hub requires the UiAccess policy when auth is enabled and allows anonymous
  // access otherwise.
  public static IEndpointConventionBuilder MapUiHub(this IEndpointRouteBuilder builder, IConfiguration configuration)
  {
    var hubBuilder = builder.MapHub<ConnectorHub>("/app/subscribe");
    // With auth off the hub is open to anyone, so it must not push anything that is only for
    // authorised users.
    if (configuration.IsAuthEnabled())
      hubBuilder.RequireAuthorization(nameof(AuthExtensions.AuthPolicies.UiAccess));
    else
      hubBuilder.AllowAnonymous();

    return hubBuilder;
  }
}
