using Selravo.Core.Agent.Api;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Collector.Auth;

namespace Selravo.Collector.Infrastructure.Agent;

/// <summary>
/// Collector authored capability endpoint extensions. The HTTP route surface stays in core;
/// the collector component only owns the collector-specific auth
/// policy gating (<c>UiAccess</c> for standard endpoints, <c>UiAdministratorAccess</c> for authoring).
/// </summary>
public static class CollectorAgentEndpoints
{
	/// <summary>
	/// Map the Agent endpoint group with the auth gate when auth is enabled (collectors standard posture).
	/// With auth off, leave the group anonymous: gating on a credential that is never produced would 401 every self-invocation-caller request; IsAuthEnabled is the degrade-clean path.
	/// </summary>
	public static IEndpointRouteBuilder MapAgent (this IEndpointRouteBuilder app, IConfiguration configuration)
	{
		// Standard routes need UiAccess and authoring routes need UiAdministratorAccess, and both
		// apply only when auth is enabled.
		if (configuration.IsAuthEnabled ())
			app.MapSelravoAgentEndpoints (standard => standard.RequireAuthorization ("UiAccess"), authoring => authoring.RequireAuthorization ("UiAdministratorAccess"));
		else
			app.MapSelravoAgentEndpoints ();
		return app;
	}
}
