using Microsoft.Extensions.DependencyInjection;

using Selravo.Portal.Client;

namespace Selravo.Pulse.Services.Portal;

/// <summary>
/// How Pulse signs what it sends Portal: the <see cref="PortalIdentityTokenIssuer"/>,
/// wired in as the connection options' identity token provider.
/// </summary>
public static class PortalIdentityRegistration
{
    /// <summary>
    /// Registers the issuer and wires it into the connection options.
    /// Safe to call before the <see cref="PortalClient"/> exists, since the
    /// options value the client captures is the one configured here.
    /// </summary>
    public static IServiceCollection AddPulsePortalIdentity(this IServiceCollection services)
    {
        services.AddSingleton<PortalIdentityTokenIssuer>();
        // This runs when the options are first built, which resolves the issuer singleton. The
        // provider is a method group, so every send asks it for a fresh token.
        services.AddOptions<PortalConnectionOptions>()
            .Configure<PortalIdentityTokenIssuer>((options, issuer) =>
                options.IdentityTokenProvider = issuer.IssueAsync);
        return services;
    }
}
