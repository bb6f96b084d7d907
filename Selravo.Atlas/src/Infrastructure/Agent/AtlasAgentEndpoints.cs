namespace Selravo.Atlas.Infrastructure.Agent;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Atlas.Auth;
using Selravo.Core.Agent.Api;

public static class AtlasAgentEndpoints
{
    /// <summary>
    /// Registers the agent's chat endpoints, putting the authoring endpoints
    /// behind UI administrator access when authentication is active.
    /// </summary>
    public static IEndpointRouteBuilder MapAgent(
        this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // With authentication off, both endpoint groups are mapped with no authorization
        // requirement at all.
        if (configuration.IsAuthEnabled())
        {
            // Authoring endpoints need the stricter administrator policy, while standard chat
            // needs only UI access.
            app.MapSelravoAgentEndpoints(
                standard => standard.RequireAuthorization("UiAccess"),
                authoring => authoring.RequireAuthorization("UiAdministratorAccess"));
        }
        else
        {
            app.MapSelravoAgentEndpoints();
        }
        return app;
    }
}
