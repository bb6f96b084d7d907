using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;

namespace Selravo.Core.API.Auth;

/// <summary>Turns an unanswered protected data request into a 401/403 when an
/// interactive challenge scheme would otherwise convert it into a 302.</summary>
/// <remarks>
/// Interactive schemes are detected structurally, by handler contract, never by
/// scheme name: a request handler (<c>IAuthenticationRequestHandler</c>) or a
/// sign-in handler (<c>IAuthenticationSignInHandler</c>, which is how cookie
/// and federated round-trips are completed) is browser machinery. A JWT-bearer
/// scheme is neither, so API schemes survive on every request kind.
/// </remarks>
public sealed class NonNavigationChallengeResultHandler : IAuthorizationMiddlewareResultHandler
{
    /// <summary>
    /// Fallback for everything not shaped here, including success, which calls next.
    /// </summary>
    private static readonly AuthorizationMiddlewareResultHandler Stock = new();

    public async Task HandleAsync(
        RequestDelegate next,
        HttpContext context,
        AuthorizationPolicy policy,
        PolicyAuthorizationResult authorizeResult)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(authorizeResult);

        // Navigations keep the stock behaviour so a page load can still be redirected to sign-in.
        var defeated = (authorizeResult.Challenged || authorizeResult.Forbidden)
            && !SelravoRequestPurpose.IsNavigation(context.Request);

        if (defeated && await ShapeAsync(context, policy, authorizeResult.Challenged).ConfigureAwait(false))
            return;

        await Stock.HandleAsync(next, context, policy, authorizeResult).ConfigureAwait(false);
    }

    /// <returns>True when the scheme set is complete and the response has been
    /// shaped; false to let the stock handler run (an unknown scheme, or no
    /// browser scheme among them).</returns>
    private static async Task<bool> ShapeAsync(
        HttpContext context, AuthorizationPolicy policy, bool challenged)
    {
        var schemes = context.RequestServices.GetRequiredService<IAuthenticationSchemeProvider>();

        var interactive = 0;
        List<string>? plain = null;

        if (policy.AuthenticationSchemes.Count > 0)
        {
            foreach (var name in policy.AuthenticationSchemes)
            {
                var scheme = await schemes.GetSchemeAsync(name).ConfigureAwait(false);
                // A scheme named by the policy but not registered aborts shaping, leaving the
                // stock handler to raise its usual error rather than half-answering.
                if (scheme is null) return false;

                if (IsInteractive(scheme)) interactive++;
                else (plain ??= []).Add(scheme.Name);
            }
        }
        else
        {
            // Without policy schemes the default for the outcome applies: challenge for
            // Challenged, forbid for Forbidden.
            var scheme = challenged
                ? await schemes.GetDefaultChallengeSchemeAsync().ConfigureAwait(false)
                : await schemes.GetDefaultForbidSchemeAsync().ConfigureAwait(false);

            if (scheme is null || !IsInteractive(scheme)) return false;
            interactive++;
        }

        // With no interactive scheme involved nothing would redirect, so the stock handler's own
        // answer is already a plain status.
        if (interactive == 0) return false;

        // Non-interactive schemes still get their challenge or forbid, so a JWT-bearer scheme can
        // add its WWW-Authenticate header.
        if (plain is not null)
            foreach (var name in plain)
            {
                if (challenged) await context.ChallengeAsync(name).ConfigureAwait(false);
                else await context.ForbidAsync(name).ConfigureAwait(false);
            }

        // Set after the plain schemes have run, so the status is always 401 or 403 even if a
        // bearer handler wrote something else; interactive schemes are never invoked, which is
        // what prevents the 302.
        context.Response.StatusCode = challenged
            ? StatusCodes.Status401Unauthorized
            : StatusCodes.Status403Forbidden;

        return true;
    }

    /// <summary>
    /// A handler type implementing either contract counts as interactive, regardless of its scheme
    /// name.
    /// </summary>
    private static bool IsInteractive(AuthenticationScheme scheme) =>
        typeof(IAuthenticationRequestHandler).IsAssignableFrom(scheme.HandlerType)
        || typeof(IAuthenticationSignInHandler).IsAssignableFrom(scheme.HandlerType);
}
