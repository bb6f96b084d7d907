using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Selravo.Core.API.Auth;
using Selravo.Pulse.App;
using Selravo.Pulse.Domain.Users;

namespace Selravo.Pulse;

public static partial class PulseEndpoints
{
    // ── Cookie auth for the browser SPA ────────────────────────────────────
    //
    // The React SPA under /app is a login-required, cookie-authenticated
    // session screen. These endpoints drive the classic Identity flow:
    // the client posts credentials here, the server signs in with the
    // Identity.Application cookie, and the React SPA reads /api/auth/me on
    // load to decide whether to show the dashboard or /login.
    //
    // ── Local (password) sign-in ────────────────────────────────────────────

    /// <summary>
    /// Who-am-I endpoint. Structurally identical to Portal's so the React
    /// SPA can use a single type guard across both apps.
    /// </summary>
    public static RouteHandlerBuilder MapAuthSelfEndpoint(this IEndpointRouteBuilder app)
    {
        // This endpoint allows anonymous callers and answers 401 itself. The SPA gets a status it
        // can act on at load time instead of whatever the default challenge would produce.
        return app.MapGet("/app/api/auth/me", (HttpContext ctx) =>
        {
            if (ctx.User.Identity?.IsAuthenticated != true)
            {
                return Results.Unauthorized();
            }

            // The assembly build is sent along with the user so the SPA can show which server
            // build it is talking to.
            return Results.Ok(MeMapper.Map(ctx.User, PulseVersion.AssemblyBuild));
        }).AllowAnonymous();
    }

    /// <summary>
    /// Session check: 204 while the caller is signed in, 401 otherwise.
    /// </summary>
    public static RouteHandlerBuilder MapAuthProbeEndpoint(this IEndpointRouteBuilder app)
    {
        // The probe returns no body, so it is a cheaper check than /me when the SPA only needs to
        // know whether the session is still alive.
        return app.MapGet("/app/api/auth/probe", (HttpContext ctx) =>
        {
            if (ctx.User.Identity?.IsAuthenticated != true)
            {
                return Results.Unauthorized();
            }

            return Results.NoContent();
        }).AllowAnonymous();
    }

    /// <summary>
    /// Sign-in by cookie. Once this cookie is issued, the React SPA can call
    /// the other cookie-authenticated endpoints in the app.
    /// </summary>
    public static RouteHandlerBuilder MapSignInEndpoint(this IEndpointRouteBuilder app)
    {
        return app.MapPost("/app/api/auth/login", async
        (
            LoginRequest                                          request,
            HttpContext                                            httpContext,
            [FromServices] SignInManager<User>                     signInManager,
            ILogger<Pulse>                                         logger
        ) =>
        {
            // An empty username or password returns early without calling PasswordSignInAsync, so
            // it never counts toward lockout.
            if (string.IsNullOrEmpty(request.Username) ||
                string.IsNullOrEmpty(request.Password))
            {
                logger.LogWarning(
                    "{Endpoint} sign-in rejected: missing username or password",
                    httpContext.Request.Path);

                return Results.Unauthorized();
            }

            // lockoutOnFailure counts every wrong password toward lockout. RememberMe decides
            // whether the cookie outlives the browser session.
            var result = await signInManager.PasswordSignInAsync(
                request.Username,
                request.Password,
                isPersistent:           request.RememberMe,
                lockoutOnFailure:       true);

            if (result.RequiresTwoFactor)
            {
                // No second authenticator in Pulse, and answering 200 here
                // would let the SPA land on the dashboard without ever issuing
                // the two-factor challenge.
                logger.LogWarning(
                    "{Endpoint} '{User}' requires two-factor, which Pulse does not support",
                    httpContext.Request.Path, request.Username);

                // The 2fa_required and locked cases return a JSON LoginError body so the SPA can
                // tell them apart. Other failures return a bare 401, so the response does not
                // reveal whether the username exists or the password was wrong.
                return Results.Json(new LoginError("2fa_required"), statusCode: StatusCodes.Status401Unauthorized);
            }

            if (result.IsLockedOut)
            {
                logger.LogWarning(
                    "{Endpoint} '{User}' is locked out",
                    httpContext.Request.Path, request.Username);

                return Results.Json(new LoginError("locked"), statusCode: StatusCodes.Status401Unauthorized);
            }

            if (!result.Succeeded)
            {
                logger.LogWarning(
                    "{Endpoint} '{User}' failed to sign in ({Result})",
                    httpContext.Request.Path, request.Username, result);

                return Results.Unauthorized();
            }

            logger.LogInformation(
                "{Endpoint} '{User}' signed in successfully",
                httpContext.Request.Path, request.Username);

            return Results.Ok();
        }).AllowAnonymous();
    }

    // ── External (federated) identity ─────────────────────────────────────

    /// <summary>
    /// The external authentication schemes registered with the sign-in
    /// manager, each paired with the logo configured for its scheme under
    /// the IdentityProviders section.
    /// </summary>
    public static RouteHandlerBuilder MapLinkableProvidersEndpoint(this IEndpointRouteBuilder app)
    {
        return app.MapGet("/app/api/auth/external-logins/linkable", async
            ([FromServices] SignInManager<User> signInManager, [FromServices] IConfiguration configuration) =>
        {
            var schemes      = await signInManager.GetExternalAuthenticationSchemesAsync();
            // Scheme names are matched without regard to case, so a config entry written "github"
            // still finds the registered "GitHub" scheme. If two entries name the same scheme, the
            // later one wins.
            var logoByScheme = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var child in configuration.GetSection("IdentityProviders").GetChildren())
            {
                var scheme  = child["Scheme"];
                var logoUri = child["LogoUri"];

                // Entries with no scheme or no logo are skipped, and a provider without a logo is
                // sent with a null logo rather than being left out.
                if (!string.IsNullOrEmpty(scheme) && !string.IsNullOrEmpty(logoUri))
                {
                    logoByScheme[scheme] = logoUri;
                }
            }

            var result = schemes
                .Select(s => new ExternalProviderDto(s.Name, s.DisplayName ?? s.Name, logoByScheme.GetValueOrDefault(s.Name)))
                .ToArray();

            return Results.Ok(result);
        }).RequireAuthorization(Roles.User).WithName("LinkableExternalProviders");
    }

    /// <summary>
    /// External sign-in leg one. Redirects the browser to the chosen provider's
    /// authorize endpoint with a callback URL that lands on the React SPA's
    /// /app/external-callback route after Pulse processes the round trip.
    /// </summary>
    public static RouteHandlerBuilder MapExternalLoginEndpoint(this IEndpointRouteBuilder app)
    {
        return app.MapGet("/app/api/auth/external-login", (
            [FromServices] SignInManager<User>                      signInManager,
                           string                                   provider,
                           string?                                  returnUrl) =>
        {
            // The return URL passes through SafeReturnUrl before it is placed in the callback.
            // That callback is where the browser is sent after the round trip.
            var target = SafeReturnUrl(returnUrl);
            // The callback points at the SPA route, not at the API callback. The SPA route is
            // expected to call the API with the same returnUrl.
            var callback = QueryHelpers.AddQueryString("/app/external-callback", "returnUrl", target);
            var props    = signInManager.ConfigureExternalAuthenticationProperties(
                provider: provider,
                redirectUrl: callback);

            return Results.Challenge(props, [provider]);
        }).AllowAnonymous();
    }

    /// <summary>
    /// External sign-in leg two. Three outcomes: the external login is already
    /// linked to a User (sign in and go to the return URL), the account is
    /// locked out, or it is not linked yet (go to /register so a username can
    /// be collected).
    /// </summary>
    public static RouteHandlerBuilder MapExternalCallbackEndpoint(this IEndpointRouteBuilder app)
    {
        return app.MapGet("/app/api/auth/external-callback", async
        (
            [FromServices] SignInManager<User>                    signInManager,
                           string?                                returnUrl
        ) =>
        {
            // SafeReturnUrl is applied again here because this returnUrl comes from the query
            // string, which the browser can change freely.
            var target = SafeReturnUrl(returnUrl);

            // Without a pending external sign-in, GetExternalLoginInfoAsync returns null.
            var info = await signInManager.GetExternalLoginInfoAsync();

            // A null result covers a callback reached directly, or one reached after the external
            // cookie has expired or been cleared.
            if (info is null)
            {
                return Results.Redirect(SignInWithError("external_info"));
            }

            // bypassTwoFactor is true here, so a linked external login signs in even when the
            // account has two-factor enabled, unlike the password path, which stops at
            // RequiresTwoFactor.
            var direct = await signInManager.ExternalLoginSignInAsync(
                loginProvider:          info.LoginProvider,
                providerKey:            info.ProviderKey,
                isPersistent:           false,
                bypassTwoFactor:        true);

            if (direct.Succeeded)
            {
                return Results.Redirect(target);
            }

            if (direct.IsLockedOut)
            {
                return Results.Redirect(SignInWithError("locked"));
            }

            // External login is not linked to a User yet. Send the browser to
            // /register so it can collect a username.
            return Results.Redirect(RegisterWithReturnUrl(target));
        }).AllowAnonymous();
    }

    /// <summary>
    /// Surfaces the pending external sign-in so the SPA can populate the
    /// register-external POST body.
    /// </summary>
    public static RouteHandlerBuilder MapExternalInfoEndpoint(this IEndpointRouteBuilder app)
    {
        return app.MapGet("/app/api/auth/external-info", async
        (
            [FromServices] SignInManager<User>                    signInManager
        ) =>
        {
            var info = await signInManager.GetExternalLoginInfoAsync();

            // 401 here tells the SPA that the external round trip must be started again before
            // registration can go ahead.
            if (info is null)
            {
                return Results.Unauthorized();
            }

            return Results.Ok(BuildExternalInfo(info));
        }).AllowAnonymous();
    }

    /// <summary>
    /// Registers a brand-new Pulse account whose only credential is the recently
    /// completed external sign-in:
    ///
    ///   1. Verify a pending external sign-in exists.
    ///   2. Create the User through UserManager; a taken username is refused.
    ///   3. AddLoginAsync to bind the external identity to the new user.
    ///   4. SignInAsync using the external scheme as authentication method.
    ///
    /// The User has no local password; the external provider owns the credential.
    /// </summary>
    public static RouteHandlerBuilder MapExternalRegisterEndpoint(this IEndpointRouteBuilder app)
    {
        return app.MapPost("/app/api/auth/register-external", async
        (
            RegisterRequest                                       request,
            HttpContext                                            httpContext,
            [FromServices] SignInManager<User>                    signInManager,
            ILogger<Pulse>                                        logger
        ) =>
        {
            // The username is checked before the external info is read, so a blank name gets a 400
            // even when no external sign-in is pending.
            if (string.IsNullOrWhiteSpace(request.Username))
            {
                return Results.BadRequest("A username is required.");
            }

            var info = await signInManager.GetExternalLoginInfoAsync();

            // Registration needs a live external cookie. Without one, an account could be created
            // with no credential at all.
            if (info is null)
            {
                return Results.Unauthorized();
            }

            // The final two arguments are passed as null and false. Missing first and last names
            // become empty strings, so the User is never created with null name parts.
            User user = User.Create(request.Username, request.FirstName ?? string.Empty, request.LastName ?? string.Empty, null, false);

            // No password: this account can only be reached through the
            // external identity.
            var create = await signInManager.UserManager.CreateAsync(user);

            if (!create.Succeeded)
            {
                // Only DuplicateUserName is reported as 409 so the SPA can ask for another name.
                // Every other Identity error, such as an invalid character in the name, becomes a
                // 400 that carries the error descriptions.
                if (create.Errors.Any(e => e.Code == "DuplicateUserName"))
                {
                    logger.LogInformation(
                        "{Endpoint} registration rejected: username '{User}' already exists",
                        httpContext.Request.Path, request.Username);

                    return Results.Conflict("That username is already taken.");
                }

                logger.LogWarning(
                    "{Endpoint} registration of '{User}' failed: {Errors}",
                    httpContext.Request.Path, request.Username,
                    string.Join(", ", create.Errors.Select(e => e.Description)));

                return Results.BadRequest(string.Join(" ", create.Errors.Select(e => e.Description)));
            }

            // Link the external provider to the User
            var link = await signInManager.UserManager.AddLoginAsync(user, info);

            if (!link.Succeeded)
            {
                logger.LogWarning(
                    "{Endpoint} could not link {Provider} to new account '{User}'",
                    httpContext.Request.Path, info.LoginProvider, request.Username);

                return Results.BadRequest("The external login could not be linked to the new account.");
            }

            // The external login provider's name is recorded as the authentication method on the
            // new session, so the session shows which provider was used to sign in.
            await signInManager.SignInAsync(user, isPersistent: false, info.LoginProvider);
            logger.LogInformation(
                "{Endpoint} '{User}' registered a new account via {Provider}",
                httpContext.Request.Path, request.Username, info.LoginProvider);

            return Results.Ok();
        }).AllowAnonymous();
    }

    /// <summary>
    /// Links an external provider to the signed-in user's local account.
    /// Redirects the browser to the provider with a callback that lands on
    /// /app/external-link-callback; 401 when there is no signed-in user.
    /// </summary>
    public static RouteHandlerBuilder ExternalLinkEndpoint(this IEndpointRouteBuilder app)
    {
        return app.MapGet("/app/api/auth/external-logins/link", async
        (
            HttpContext                                            ctx,
            [FromServices] SignInManager<User>                    signInManager,
                           string                                 provider,
                           string?                                returnUrl
        ) =>
        {
            var user = await signInManager.UserManager.GetUserAsync(ctx.User);

            // GetUserAsync resolves the user from the cookie principal. The endpoint does not
            // require authorization, so an anonymous caller reaches this branch and gets a 401.
            if (user is null)
            {
                return Results.Unauthorized();
            }

            var target   = SafeReturnUrl(returnUrl);
            var callback = QueryHelpers.AddQueryString("/app/external-link-callback", "returnUrl", target);

            // Clear any external cookie left over from an earlier round trip.
            await ctx.SignOutAsync(IdentityConstants.ExternalScheme);

            // Passing the user id as the third argument records it in the authentication
            // properties, so the link callback can check that the external sign-in belongs to this
            // user rather than to whoever completes the round trip.
            var props = signInManager.ConfigureExternalAuthenticationProperties(
                provider,
                callback,
                await signInManager.UserManager.GetUserIdAsync(user));

            return Results.Challenge(props, [provider]);
        });
    }
}
