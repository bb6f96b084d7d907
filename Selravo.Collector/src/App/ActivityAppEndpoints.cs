namespace Selravo.Collector.App;

using Selravo.Core.Activity;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

using static Selravo.Collector.Auth.AuthExtensions;

/// <summary>
/// Registers the collector activity stream under <c>/activity</c> of the given group, excluded from
/// the API description. When auth is on, the stream is gated on the browser cookie session
/// (<see cref="AuthPolicies.UiAccess"/>); with auth off it serves as before.
/// </summary>
public static class ActivityAppEndpoints
{
    public static RouteGroupBuilder MapActivityEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        // The stream is left out of the API description regardless of auth, so it never appears in
        // generated API docs.
        var activity = group.MapSelravoActivity("/activity").ExcludeFromDescription();
        // With auth off no policy is attached and the stream stays open to any caller.
        if (authEnabled)
        {
            activity.RequireAuthorization(AuthPolicies.UiAccess);
        }

        return group;
    }
}
