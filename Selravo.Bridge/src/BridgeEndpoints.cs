using Selravo.Bridge.App;
using Selravo.Bridge.Auth;
using Selravo.Bridge.Hubs;
using Selravo.Core.Agent.Api;
using Selravo.Core.Host.Licensing;
using Selravo.Core.Host.Plugins;

namespace Selravo.Bridge;

/// <summary>
/// The Bridge's HTTP surface: identity and login, licence, host settings, the Atlas connection
/// and pickers, the instances, the plug-in catalogue, the UI hub and the agent.
/// </summary>
public static class BridgeEndpoints
{
    public static IEndpointRouteBuilder Map(this IEndpointRouteBuilder builder, IConfiguration configuration, string settingsFilePath)
    {
        var authEnabled = AuthExtensions.IsAuthEnabled(configuration);

        builder.MapAppEndpoints(configuration);
        builder.MapSelravoLicense("Bridge", authEnabled);
        builder.MapGroup("/app").MapHostSettingsEndpoints(settingsFilePath, authEnabled);
        AtlasAppEndpoints.MapAtlasEndpoints(builder.MapGroup("/app"), authEnabled);
        AtlasLookupAppEndpoints.MapAtlasLookupEndpoints(builder.MapGroup("/app"), authEnabled);
        InstanceAppEndpoints.MapInstanceEndpoints(builder.MapGroup("/app"), authEnabled);
        builder.MapSelravoPlugins(gateMutations: authEnabled);
        builder.MapUiHub(configuration);

        // Standard agent routes need UiAccess and authoring routes UiAdministratorAccess when
        // sign-in is on; with it off every agent route is open.
        if (authEnabled)
            builder.MapSelravoAgentEndpoints(
                standard => standard.RequireAuthorization("UiAccess"),
                authoring => authoring.RequireAuthorization("UiAdministratorAccess"));
        else
            builder.MapSelravoAgentEndpoints();
        return builder;
    }
}
