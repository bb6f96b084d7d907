namespace Selravo.Connect.Infrastructure.Agent;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Selravo.Connect.Auth;
using Selravo.Core.Agent.Api;

/// <summary>
/// Connector's agent endpoint mapping — a thin closure over the host-agnostic
/// <see cref="AgentApiExtensions"/> mappers, layering the connector's policies:
/// standard endpoints require <c>UiAccess</c>; authoring endpoints require
/// <c>UiAdministratorAccess</c>. When auth is disabled every endpoint is open.
/// </summary>
public static class ConnectorAgentEndpoints
{
    public static IEndpointRouteBuilder MapAgent(this IEndpointRouteBuilder app, IConfiguration configuration)
    {
        // With auth enabled, standard routes need UiAccess and authoring routes need the stricter
        // UiAdministratorAccess policy.
        if (configuration.IsAuthEnabled())
        {
            app.MapSelravoAgentEndpoints(
                standard => standard.RequireAuthorization("UiAccess"),
                authoring => authoring.RequireAuthorization("UiAdministratorAccess"));
        }
        else
        {
            // With auth disabled, no policies are attached, so every agent route is reachable
            // without signing in.
            app.MapSelravoAgentEndpoints();
        }
        return app;
    }
}
