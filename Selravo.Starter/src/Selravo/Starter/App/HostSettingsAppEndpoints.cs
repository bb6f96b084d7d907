using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Core.API.HostSettings;
using Selravo.Starter.Endpoints;

namespace Selravo.Starter.App;

/// <summary>
/// Settings → Host consumes only the shared Core host-settings surface; persistence stays with the
/// Starter's own <see cref="HostSettings"/>.
/// </summary>
public static class HostSettingsAppEndpoints
{
    /// <summary>Maps <c>/host/settings</c> onto the given group.</summary>
    public static RouteGroupBuilder MapHostSettingsEndpoints(this RouteGroupBuilder group, IConfiguration configuration)
    {
        group.MapHostSettingsEndpoints<HostSettings>(
            () => StarterEndpoints.ResolveSettingsFilePath(configuration),
            new HostSettingsEndpointOptions
            {
                ProductNoun = "starter",
                RoutePrefix = "/host/settings",
                RequireAuthorization = false,
                ExcludeFromSwagger = true,
            });

        return group;
    }
}
