using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Selravo.Pulse.Application.Auth;
using Selravo.Pulse.Mcp;

namespace Selravo.Pulse.Auth;

/// <summary>
/// Authorization policy provider that lets every request through for the default
/// policy and for every named policy, while keeping the default fallback policy.
/// Intended for running with authentication disabled (local/test use).
/// </summary>
public sealed class DisabledAuthProvider : IAuthorizationPolicyProvider
{
    /// <summary>
    /// Only the fallback policy is delegated. It applies to endpoints that carry no authorization
    /// metadata, so the configured fallback still takes effect even in allow-all mode.
    /// </summary>
    private readonly DefaultAuthorizationPolicyProvider _fallbackPolicyProvider;

    /// <summary>
    /// The default provider is built from the same options, so its fallback policy is whatever
    /// AuthorizationOptions.FallbackPolicy holds.
    /// </summary>
    public DisabledAuthProvider(IOptions<AuthorizationOptions> options) =>
        _fallbackPolicyProvider = new DefaultAuthorizationPolicyProvider(options);

    /// <summary>
    /// Any requirement is satisfied, including for anonymous callers, because the assertion ignores
    /// the context and declares no authentication scheme.
    /// </summary>
    private static AuthorizationPolicy AllowAll() =>
        new AuthorizationPolicyBuilder()
            .RequireAssertion(_ => true)
            .Build();

    /// <summary>
    /// Replaces the default policy, so a bare [Authorize] also passes everyone.
    /// </summary>
    public Task<AuthorizationPolicy> GetDefaultPolicyAsync() => Task.FromResult(AllowAll());

    /// <summary>
    /// Every policy name resolves to allow-all, including unknown or misspelled names, so a typo in
    /// a policy name never fails here.
    /// </summary>
    public Task<AuthorizationPolicy> GetPolicyAsync(string policyName) => Task.FromResult(AllowAll());

    /// <summary>
    /// Returns null when no FallbackPolicy is configured, and then unannotated endpoints stay open.
    /// </summary>
    public Task<AuthorizationPolicy> GetFallbackPolicyAsync() => _fallbackPolicyProvider.GetFallbackPolicyAsync();
}

public static class AuthExtensions
{
    /// <summary>
    /// This scheme name is not referenced by any of the shown members.
    /// </summary>
    private const string DynamicAuthScheme = "PulseDynamic";

    /// <summary>
    /// The audience a token's <c>aud</c> claim must carry to be treated as an
    /// administrator token on the API surface - combined with the administrator
    /// role in <see cref="IsApiAdministrator"/>, rather than the role alone, so an
    /// ordinary client that merely holds <c>pulse:administrator</c> in its token is
    /// not mistaken for one.
    /// </summary>
    public const string AdministratorAudience = "PulseAdmin";

    /// <summary>
    /// Adds Pulse's named authorization policies to an AuthorizationOptions
    /// instance.
    /// </summary>
    public static void AddPulseAuthorizationPolicies(this AuthorizationOptions options)
    {
        // Checks only for a valid bearer token. Any authenticated client passes, whatever its
        // roles or audience.
        options.AddPolicy(AuthPolicies.ApiAccess, policy =>
        {
            policy.AuthenticationSchemes.Add(JwtBearerDefaults.AuthenticationScheme);
            policy.RequireAuthenticatedUser();
        });

        options.AddPolicy(AuthPolicies.UiAccess, policy =>
        {
            // Pins authentication to the Identity cookie, so a bearer token alone never satisfies
            // the UI policies.
            policy.AuthenticationSchemes.Add(IdentityConstants.ApplicationScheme);
            policy.RequireAuthenticatedUser();
        });

        // Cookie-authenticated pages for administrators; the REST admin API gets
        // ApiAdministratorAccess below instead.
        options.AddPolicy(AuthPolicies.UiAdministratorAccess, policy =>
        {
            policy.AuthenticationSchemes.Add(IdentityConstants.ApplicationScheme);
            // The role is checked on its own here, with no audience requirement, because cookie
            // sign-ins are people rather than tokens issued for an audience.
            policy.RequireRole("pulse:administrator");
        });

        // Bearer-authenticated API calls that must hold the administrator role AND
        // have been issued for the administrator audience.
        options.AddPolicy(AuthPolicies.ApiAdministratorAccess, policy =>
        {
            policy.AuthenticationSchemes.Add(JwtBearerDefaults.AuthenticationScheme);
            policy.RequireAuthenticatedUser();
            // Role plus audience: a token that has the role but not the PulseAdmin audience is
            // rejected, and so is one with the audience but not the role.
            policy.RequireAssertion(context => IsApiAdministrator(context.User));
        });
    }

    /// <summary>
    /// True when the token carries the administrator role on the administrator
    /// audience - see <see cref="AdministratorAudience"/>.
    /// </summary>
    public static bool IsApiAdministrator(this ClaimsPrincipal user) =>
        user.IsInRole("pulse:administrator")
        && user.HasClaim("aud", AdministratorAudience);

    /// <summary>
    /// True when the caller is a machine client authenticating as itself: its
    /// token's subject (or name identifier) is its own client id. A token issued
    /// for a signed-in person names that person instead, and so fails this check
    /// regardless of what roles it carries.
    /// </summary>
    public static bool IsComponentClient(this ClaimsPrincipal user)
    {
        // Without client_id the caller cannot be a component client, so this fails closed.
        var clientId = user.FindFirst("client_id")?.Value;
        if (string.IsNullOrEmpty(clientId)) { return false; }

        // Falls back to NameIdentifier, because the JWT handler may map "sub" to that claim type
        // depending on its inbound claim mapping.
        var subject = user.FindFirst("sub")?.Value
                      ?? user.FindFirst(ClaimTypes.NameIdentifier)?.Value;

        // The comparison is ordinal, so it is case-sensitive. A null subject never equals a
        // non-empty client id, so this returns false.
        return string.Equals(subject, clientId, StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the request carries a bearer token - in the Authorization header
    /// or as an <c>access_token</c> query value - so it is authenticated with the
    /// JwtBearer scheme rather than the cookie scheme.
    /// </summary>
    public static bool CarriesBearerToken(this HttpRequest request) =>
        request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
        || request.Query.ContainsKey("access_token");

    /// <summary>
    /// When the key is missing, authentication defaults to enabled. Only an explicit false turns it
    /// off.
    /// </summary>
    public static bool IsAuthEnabled(this IConfiguration configuration) =>
        configuration.GetValue("Auth:Enabled", true);

    /// <summary>
    /// Requires the ApiAccess policy when authentication is enabled; with
    /// Auth:Enabled=false the endpoint is left as it is.
    /// </summary>
    public static RouteHandlerBuilder RequirePulseApiAuth(
        this RouteHandlerBuilder builder,
        IConfiguration configuration) =>
        IsAuthEnabled(configuration)
            ? builder.RequireAuthorization(AuthPolicies.ApiAccess)
            : builder;

    /// <summary>
    /// These strings are the policy names registered above. Renaming one without changing its
    /// matching AddPolicy call leaves endpoints referring to a policy that does not exist.
    /// </summary>
    public static class AuthPolicies
    {
        public const string ApiAccess = "ApiAccess";
        public const string ApiAdministratorAccess = "ApiAdministratorAccess";
        public const string UiAccess = "UiAccess";
        public const string UiAdministratorAccess = "UiAdministratorAccess";
    }
}
