/*
 * Maps the shared agent endpoints and attaches authorization policies only when configuration
 * enables auth: UiAccess on the standard group and UiAdministratorAccess on the authoring group.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Core.Agent.Api;
using Selravo.Historian.Auth;

namespace Selravo.Historian.Agent;

public static class HistorianAgentEndpoints
{
    public static IEndpointRouteBuilder MapAgent(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        if (configuration.IsAuthEnabled())
        {
            app.MapSelravoAgentEndpoints(
                standard  => { standard.RequireAuthorization("UiAccess"); },
                authoring => { authoring.RequireAuthorization("UiAdministratorAccess"); });
        }
        else
        {
            // With auth disabled, the same endpoints are mapped without any policy.
            app.MapSelravoAgentEndpoints();
        }

        return app;
    }
}
