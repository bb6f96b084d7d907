/*
 * Registers an OpenID Connect sign-in scheme from plugin settings and a configuration section.
 * AddExternalIdentityProvider checks the settings and passes Configure to AddOpenIdConnect, which
 * runs it when the scheme's options are built. Configure binds the section onto the options, then
 * adds scopes, claim mappings and claim deletions read from named subsections.
 */
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Selravo.Pulse.IdentityProvider.Sdk;

namespace Selravo.Pulse.IdentityProvider.OpenIDConnect;

public class Plugin : IIdentityProviderPlugin<Plugin, Settings, OpenIdConnectOptions>
{
    public static AuthenticationBuilder AddExternalIdentityProvider(AuthenticationBuilder services,
        Settings configuration, IConfiguration optionsSection)
    {
        if (configuration == null)
            throw new ArgumentNullException(nameof(configuration));

        if (configuration.Scheme == null)
            throw new InvalidOperationException(
                $"Failed to add the {nameof(Plugin)} identity provider. Scheme must be configured");

        // When DisplayName is null, the scheme name is also used as the display name.
        return services.AddOpenIdConnect(configuration.Scheme, configuration.DisplayName ?? configuration.Scheme,
            options => { Configure(options, optionsSection, configuration.Scheme); });
    }

    private static void Configure(OpenIdConnectOptions options, IConfiguration configuration, string scheme)
    {
        // This is set before Bind, so a ResponseType in configuration still overrides the
        // authorization code default.
        options.ResponseType = OpenIdConnectResponseType.Code;

        configuration.Bind(options);
        
        // This is assigned after Bind, so any configured CallbackPath is replaced; for example,
        // scheme "Corp" yields "/signin-corp".
        options.CallbackPath = $"/signin-{scheme.ToLower()}";

        var scopes = configuration.GetSection("Scopes").Get<string[]>() ?? [];
        // Scopes are added to whatever the options already hold rather than replacing them.
        foreach (var scope in scopes)
            options.Scope.Add(scope);

        var claimsToMap = configuration.GetSection("ClaimsToMap").Get<Dictionary<string, string>>();
        if (claimsToMap is not null)
        {
            // This maps each ClaimTypes field name to its constant value, for example "Email" to
            // the ClaimTypes.Email URI.
            var claimTypes = typeof(ClaimTypes).GetFields(BindingFlags.Public | BindingFlags.Static).ToDictionary(field => field.Name,
                field => (string?)field.GetRawConstantValue());

            foreach (var mapping in claimsToMap)
            {
                // Keys that name no ClaimTypes field are skipped without error.
                if (claimTypes.TryGetValue(mapping.Key, out var claimType) && claimType is not null)
                    options.ClaimActions.MapJsonKey(claimType, mapping.Value);
            }
        }

        var claimsToDelete = configuration.GetSection("ClaimsToDelete").Get<string[]>();
        if (claimsToDelete is not null)
        {
            foreach (var claim in claimsToDelete) options.ClaimActions.DeleteClaim(claim);
        }
    }
}
