/*
 * Registers the HTTP endpoints of a sign-in server as extension methods on IEndpointRouteBuilder:
 * cookie login, an authorization-code flow with mandatory PKCE, a token endpoint, external
 * provider login and linking, logout, current-user lookup and token revocation. A browser posts
 * credentials to /auth/login, which issues a cookie carrying a "sub" claim. /auth/authorize
 * requires that cookie, checks the query against a stored client record, keeps a five-minute code
 * in pulse.Codes and redirects back with it. /auth/token turns form fields into a
 * CreateTokenCommand sent through MediatR. External linking is split across /auth/external-link
 * and /auth/external-link-complete, and revocation is mapped only by its own method.
 */
using MediatR;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Security.Claims;
using System.Security.Principal;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.App;
using Selravo.Pulse.Application.Auth;
using Selravo.Pulse.Application.Users;
using Selravo.Pulse.Domain.Auth;
using Selravo.Pulse.Domain.Clients;
using Selravo.Pulse.Domain.Users;
using Selravo.Pulse.Extensions;
using Selravo.Pulse.Shared.Auth;
using Selravo.Pulse.Shared.Users;

namespace Selravo.Pulse;

public static partial class PulseEndpoints
{
    /// <summary>
    /// C# extension block: every member inside uses `routes` as its receiver, so callers write
    /// builder.MapPulseEndpoints() and builder.MapIdentityRevocationEndpoint().
    /// </summary>
    extension(IEndpointRouteBuilder routes)
    {
        // Maps every route in this file except /identity/revocation onto the same builder and
        // returns it so calls can be chained.
        public IEndpointRouteBuilder MapPulseEndpoints()
        {
            // Each check below returns 400 on its first failure, in this order: redirect_uri,
            // authentication, response_type, client, grant type, registered redirect URI, enabled
            // flag, code_challenge, challenge method; a code is stored only after all of them
            // pass.
            routes.MapGet("/auth/authorize", async (
                HttpContext httpContext,
                IPulse pulse,
                ILogger<Pulse> logger,
                IConfiguration configuration,
                CancellationToken cancellationToken) =>
            {
                // Query values are StringValues; a missing key yields an empty value, which
                // IsNullOrWhiteSpace treats the same as a blank one.
                var redirectUri = httpContext.Request.Query["redirect_uri"];
                if (string.IsNullOrWhiteSpace(redirectUri))
                {
                    logger.LogError("{Endpoint} {Error}",
                    httpContext.Request.Path,
                        AuthErrors.NoRedirectUri.Message);
                    return Results.BadRequest(AuthErrors.NoRedirectUri);
                }

                // A principal without an authenticated identity gets the InvalidUsernameOrPassword
                // error here instead of a code.
                if (!(httpContext.User.Identity?.IsAuthenticated ?? false))
                {
                    logger.LogError("{Endpoint} {Error}",
                        httpContext.Request.Path,
                        AuthErrors.InvalidUsernameOrPassword.Message);
                    return Results.BadRequest(AuthErrors.InvalidUsernameOrPassword);
                }

                var responseType = httpContext.Request.Query["response_type"];
                // The comparison is exact: "code" passes, while "Code", "code id_token" or an
                // absent parameter fail.
                if (responseType != "code")
                {
                    logger.LogError("{Endpoint} {Error}",
                    httpContext.Request.Path,
                        AuthErrors.InvalidResponseType.Message);
                    return Results.BadRequest(AuthErrors.InvalidResponseType);
                }

                var clientId = httpContext.Request.Query["client_id"];
                // Loads every client and searches them in memory for one whose Id equals
                // client_id; no match returns InvalidClientId.
                var clients = await pulse.Clients.GetAllAsync();
                var client = clients.FirstOrDefault(c => c.Id == clientId);
                if (client is null)
                {
                    logger.LogError("{Endpoint} {Error}",
                    httpContext.Request.Path,
                        AuthErrors.InvalidClientId.Message);
                    return Results.BadRequest(AuthErrors.InvalidClientId);
                }

                // The client must list "authorization_code" among its GrantTypes; the error
                // describes the grant as "Authorization Code".
                if (!client.GrantTypes.Contains("authorization_code"))
                {
                    var error = AuthErrors.MissingClientGrantType(clientId.ToString(), "Authorization Code");
                    logger.LogError("{Endpoint} {Error}",
                    httpContext.Request.Path,
                        error.Message);
                    return Results.BadRequest(error);
                }

                // The requested redirect_uri is checked against the client's RedirectUris before
                // any code exists, so the final redirect only targets a URI that passes this
                // check.
                if (!client.RedirectUris.Contains(redirectUri.ToString()))
                {
                    var error = AuthErrors.MissingClientRedirectUri(clientId.ToString());
                    logger.LogError("{Endpoint} {Error}",
                    httpContext.Request.Path,
                        error.Message);
                    return Results.BadRequest(error);
                }

                // A disabled client is reported as ClientNotEnabled only when the grant and
                // redirect checks above have already passed.
                if (!client.Enabled)
                {
                    var error = AuthErrors.ClientNotEnabled(clientId.ToString());
                    logger.LogError("{Endpoint} {Error}",
                    httpContext.Request.Path,
                        error.Message);
                    return Results.BadRequest(error);
                }

                var scope = httpContext.Request.Query["scope"];
                var state = httpContext.Request.Query["state"];
                // The nonce is stored with the code, while state is only echoed back in the
                // redirect.
                var nonce = httpContext.Request.Query["nonce"];
                var codeChallenge = httpContext.Request.Query["code_challenge"];
                var codeChallengeMethod = httpContext.Request.Query["code_challenge_method"];

                // PKCE is mandatory: a request without code_challenge never receives a code.
                if (string.IsNullOrWhiteSpace(codeChallenge))
                {
                    logger.LogError("{Endpoint} {Error}",
                    httpContext.Request.Path,
                        AuthErrors.MissingCodeChallenge.Message);
                    return Results.BadRequest(AuthErrors.MissingCodeChallenge);
                }

                // Only "S256" in exactly that case is accepted; an absent method becomes "" and
                // fails, so "plain", "s256" and an omitted method are all rejected, with the
                // received value placed in the error.
                if (!string.Equals(codeChallengeMethod.ToString(), "S256", StringComparison.Ordinal))
                {
                    var error = AuthErrors.UnsupportedCodeChallengeMethod(codeChallengeMethod.ToString());
                    logger.LogError("{Endpoint} {Error}",
                        httpContext.Request.Path, error.Message);
                    return Results.BadRequest(error);
                }

                logger.LogDebug("{Endpoint} query parameters validated", httpContext.Request.Path);

                // The "sub" claim becomes the code's UserName. The login endpoint below sets "sub"
                // to the user's id. It is null if the principal has no such claim.
                var claim = httpContext.User.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

                // The "N" format gives 32 hex digits without hyphens, so the code needs no
                // escaping in the redirect query.
                var code = Guid.NewGuid().ToString("N");
                // The entry is keyed by the code and set to expire after five minutes; UserName
                // may be null when the principal carries no "sub" claim.
                pulse.Codes.Set(code, new CodeInfo
                {
                    UserName = claim,
                    Nonce = nonce,
                    CodeChallenge = codeChallenge.ToString(),
                    CodeChallengeMethod = codeChallengeMethod.ToString()
                }, TimeSpan.FromMinutes(5));
                logger.LogDebug("{Endpoint} authorization code generated {code}", httpContext.Request.Path, code);

                // The issuer from configuration is sent back as the iss parameter of the redirect.
                var issuer = PulseIssuer.Resolve(configuration).Issuer;

                logger.LogDebug("{Endpoint} redirected to {RedirectUri}", httpContext.Request.Path, redirectUri.ToString());
                var separator = redirectUri.ToString().Contains('?') ? "&" : "?";
                return Results.Redirect($"{redirectUri}{separator}code={code}&state={Uri.EscapeDataString(state.ToString())}&iss={Uri.EscapeDataString($"{issuer}")}");

            })
            .WithName("Authorize")
            .WithTags("Authentication")
            .WithSummary("Authorizes a client for OpenID flows (server side).")
            .Produces(StatusCodes.Status200OK)
            .ProducesValidationProblem()
            .RequireAuthorization();

            // Mapped with AllowAnonymous, so no cookie is needed; the client is identified by the
            // Authorization header or the form fields.
            routes.MapPost("/auth/token", async (
                HttpContext httpContext,
                ISender sender,
                IConfiguration configuration,
                ILoggerFactory loggerFactory,
                CancellationToken cancellationToken) =>
            {
                // A logger with a fixed category is created for each request.
                var logger = loggerFactory.CreateLogger("PulseEndpoints.Token");
                // Any exception thrown inside, from form reading or from the command handler, is
                // logged and becomes a 500 problem response rather than propagating.
                try
                {
                    // Non-form bodies are refused before Request.Form is read, because reading
                    // Form on another content type throws.
                    if (!httpContext.Request.HasFormContentType)
                    {
                        return Results.BadRequest(new { error = "invalid_request", error_description = "Content-Type must be application/x-www-form-urlencoded." });
                    }

                    var form = httpContext.Request.Form;
                    // Absent fields leave a default StringValues whose ToString is "", so the
                    // command always receives non-null strings and the handler decides which of
                    // them each grant_type needs.
                    form.TryGetValue("grant_type", out var grantType);
                    form.TryGetValue("client_id", out var clientId);
                    form.TryGetValue("client_secret", out var clientSecret);
                    form.TryGetValue("code", out var code);
                    form.TryGetValue("redirect_uri", out var redirectUri);
                    form.TryGetValue("code_verifier", out var codeVerifier);
                    form.TryGetValue("refresh_token", out var refreshToken);

                    var iss = PulseIssuer.Resolve(configuration).Issuer;
                    // The raw Authorization header and the form client_id and client_secret go to
                    // ResolveClientCredentials; only the ClientId and ClientSecret it returns
                    // reach the command.
                    var credentials = ResolveClientCredentials(
                        httpContext.Request.Headers.Authorization.ToString(),
                        clientId.ToString(),
                        clientSecret.ToString());

                    var command = new CreateTokenCommand(
                        GrantType: grantType.ToString(),
                        Issuer: iss,
                        ClientId: credentials.ClientId,
                        ClientSecret: credentials.ClientSecret,
                        Code: code.ToString(),
                        RedirectUri: redirectUri.ToString(),
                        CodeVerifier: codeVerifier.ToString(),
                        RefreshToken: refreshToken.ToString());

                    var result = await sender.Send(command, cancellationToken);

                    if (!result.IsSuccess)
                    {
                        // Every handler failure maps to 400 with error "invalid_request" and the
                        // message as error_description, falling back to "Unspecified error" when
                        // the message is null.
                        return Results.BadRequest(new { error = "invalid_request", error_description = result.Error.Message ?? "Unspecified error" });
                    }

                    return Results.Ok(result.Value);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Token endpoint unhandled exception");
                    return Results.Problem(statusCode: StatusCodes.Status500InternalServerError, title: "Internal Server Error");
                }
            })
            .WithName("CreateToken")
            .WithTags("Authentication")
            .WithSummary("Creates a new token for an internal token session.")
            .WithDescription("if grant_type=authorization_code: Creates an ID Token and Access Token. If grant_type=refresh_token: Creates a new Access Token.")
            .Accepts<CreateTokenCommand>("application/x-www-form-urlencoded")
            .Produces<TokenResponseDto>(StatusCodes.Status200OK)
            .ProducesValidationProblem()
            .AllowAnonymous();

            // On bad credentials this redirects back to /login rather than returning an error
            // body, so it is meant for a browser form post.
            routes.MapPost("/auth/login", async (
                HttpContext httpContext,
                ISender sender,
                ILogger<Pulse> logger,
                CancellationToken cancellationToken) =>
            {
                if (!httpContext.Request.HasFormContentType)
                {
                    return Results.BadRequest(Error.ExpectedFormData);
                }

                var form = httpContext.Request.Form;
                form.TryGetValue("username", out var username);
                form.TryGetValue("password", out var password);
                form.TryGetValue("return_url", out var returnUrl);

                // A missing username or password is sent as "" and left to the handler to reject.
                var authUserCommand = new VerifyUserCommand(username.ToString(), password.ToString());
                var authUserResult = await sender.Send(authUserCommand, cancellationToken);
                if (!authUserResult.IsSuccess)
                {
                    // Escaping keeps each value a single query parameter: a returnUrl of
                    // "/auth/authorize?x=1" becomes "%2Fauth%2Fauthorize%3Fx%3D1", and the error
                    // message is escaped the same way.
                    var escapedReturnUrl = Uri.EscapeDataString(returnUrl.ToString());
                    var escapedErrorMessage = Uri.EscapeDataString(authUserResult.Error.Message);
                    logger.LogError("{Endpoint} '{User}' failed to login: {Exception}",
                        httpContext.Request.Path, username.ToString(), authUserResult.Error.Message);
                    return Results.Redirect($"/login?Error={escapedErrorMessage}&ReturnUrl={escapedReturnUrl}");
                }

                // The claims here shape every later request: "sub" is the user's id, which
                // /auth/authorize puts into the code and /identity/user/me and the token grants
                // look the user up by, and the role claim drives the revocation check.
                var claimsIdentity = new ClaimsIdentity("Cookies");
                claimsIdentity.AddClaim(new Claim("sub", authUserResult.Value.Id));
                // The display name joins first and last name with one space: "Ada" and "Lovelace"
                // give "Ada Lovelace".
                claimsIdentity.AddClaim(new Claim("name", authUserResult.Value.Firstname + " " + authUserResult.Value.Lastname));
                // IsAdministrator is nullable; null counts as false, so no role claim is added.
                if (authUserResult.Value.IsAdministrator.GetValueOrDefault())
                {
                    // This claim type equals ClaimTypes.Role, the default role claim type of the
                    // ClaimsIdentity created above, which is what lets
                    // IsInRole("pulse:administrator") in the revocation endpoint find it.
                    claimsIdentity.AddClaim(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "pulse:administrator"));
                }
                var principal = new ClaimsPrincipal(claimsIdentity);
                // Signs in under the "Cookies" scheme, the same authentication type the identity
                // was created with.
                await httpContext.SignInAsync("Cookies", principal);

                logger.LogDebug("{Endpoint} {User} successfully logged in", httpContext.Request.Path, username);
                // The return URL is passed through SafeReturnUrl instead of being used as given.
                return Results.Redirect(SafeReturnUrl(returnUrl.ToString()));
            })
            .WithName("LoginUser")
            .WithTags("Authentication")
            .WithSummary("Logs in a user.")
            .WithDescription("Signs in a user who then receives an Authentication Cookie used for any other endpoint.")
            .Accepts<IFormCollection>("application/x-www-form-urlencoded")
            .Produces(StatusCodes.Status200OK)
            .ProducesValidationProblem()
            .Produces(StatusCodes.Status404NotFound)
            .AllowAnonymous();

            // provider and returnUrl are bound from form fields, and the handler ends in a
            // challenge against the named provider scheme rather than a response body.
            routes.MapPost("/auth/ExternalLogin", async (
                HttpContext httpContext,
                [FromServices] SignInManager<Selravo.Pulse.Domain.Users.User> signInManager,
                [FromForm] string provider,
                [FromForm] string returnUrl,
                ILogger<Pulse> logger,
                CancellationToken cancellationToken) =>
            {
                if (!httpContext.Request.HasFormContentType)
                {
                    return Results.BadRequest(Error.ExpectedFormData);
                }

                // Example: with PathBase "/pulse" and returnUrl "/home", the relative URL becomes
                // "/pulse/auth/ExternalLogin?ReturnUrl=%2Fhome&Action=LoginCallback";
                // QueryString.Create escapes each value.
                var query = new Dictionary<string, string>
                {
                    ["ReturnUrl"] = returnUrl,
                    ["Action"] = "LoginCallback"
                };

                var redirectUrl = UriHelper.BuildRelative(
                    httpContext.Request.PathBase,
                    "/auth/ExternalLogin",
                    QueryString.Create(query!));

                // Every underscore in the provider name becomes an apostrophe before it is used as
                // a scheme name.
                provider = TemporaryFluentButtonFix(provider);

                // The properties carry redirectUrl and the provider name; the challenge sends the
                // browser to that provider, which returns to redirectUrl afterwards.
                var properties = signInManager.ConfigureExternalAuthenticationProperties(provider, redirectUrl);
                return TypedResults.Challenge(properties, [provider]);
            })
            .WithName("ExternalLogin")
            .WithTags("Authentication")
            .WithSummary("Prepares external login using scheme (e.g: google).")
            .WithDescription("Signs in a user who then receives an Authentication Cookie used for any other endpoint.")
            .Accepts<IFormCollection>("application/x-www-form-urlencoded")

            .Produces(StatusCodes.Status200OK)
            .ProducesValidationProblem()
            .Produces(StatusCodes.Status404NotFound)
            .AllowAnonymous();

            // Requires a signed-in user, since the provider result is later bound to that user's
            // id.
            routes.MapPost("/auth/external-link", async (
                HttpContext httpContext,
                [FromServices] SignInManager<Selravo.Pulse.Domain.Users.User> signInManager,
                [FromForm] string provider) =>
            {
                // Clears any earlier external cookie so the completion step can only read the
                // result of this new challenge.
                await httpContext.SignOutAsync(IdentityConstants.ExternalScheme);

                // Reads the user id from the principal's user-id claim as configured for the
                // UserManager.
                var userId = signInManager.UserManager.GetUserId(httpContext.User);
                // Example: with an empty PathBase and user id "42", the return URL is
                // "/Users/42?Action=LinkLoginCallback".
                var redirectUrl = UriHelper.BuildRelative(
                    httpContext.Request.PathBase,
                    "/Users/" + userId,
                    QueryString.Create("Action", "LinkLoginCallback"));

                provider = TemporaryFluentButtonFix(provider);

                // Passing userId as the third argument stores it as the XSRF value in the
                // properties; the completion endpoint passes the same id to
                // GetExternalLoginInfoAsync, which returns null when they differ, so a link
                // started by one user cannot be completed by another.
                var properties = signInManager.ConfigureExternalAuthenticationProperties(provider, redirectUrl, userId);

                return TypedResults.Challenge(properties, [provider]);
            })
            .WithName("ExternalLink")
            .WithTags("Authentication")
            .WithSummary("Prepares a link-intent external login using scheme (e.g: google).")
            .WithDescription("Starts the same provider challenge as /auth/ExternalLogin, but carries the LinkLoginCallback action so the callback page stores the external identity on the signed-in user.")
            .Accepts<IFormCollection>("application/x-www-form-urlencoded")
            .Produces(StatusCodes.Status200OK)
            .ProducesValidationProblem()
            .Produces(StatusCodes.Status404NotFound)
            .RequireAuthorization();

            routes.MapPost("/auth/external-link-complete", async (
                HttpContext httpContext,
                [FromServices] SignInManager<Selravo.Pulse.Domain.Users.User> signInManager,
                [FromServices] ILogger<Pulse> logger,
                string returnUrl) =>
            {
                // Resolved first so that every redirect below goes through SafeReturnUrl.
                var target = SafeReturnUrl(returnUrl);

                var user = await signInManager.UserManager.GetUserAsync(httpContext.User);
                if (user is null)
                {
                    return Results.Unauthorized();
                }

                // Null means no pending external cookie, or one whose XSRF value is not this
                // user's id.
                var info = await signInManager.GetExternalLoginInfoAsync(await signInManager.UserManager.GetUserIdAsync(user));
                if (info is null)
                {
                    logger.LogWarning("{Endpoint} no pending link-intent external login for '{User}'",
                        httpContext.Request.Path, user.Username);
                    return Results.Redirect(ReturnWithLinkError(target, "no_pending_login"));
                }

                // A provider key already linked to this same user counts as success without
                // writing; one linked to another user goes to AddLoginAsync, which fails with
                // LoginAlreadyAssociated.
                var existingUser = await signInManager.UserManager.FindByLoginAsync(info.LoginProvider, info.ProviderKey);
                var result = existingUser is not null && existingUser.Id == user.Id
                    ? IdentityResult.Success
                    : await signInManager.UserManager.AddLoginAsync(user, info);
                // The external cookie is removed whatever the outcome, so a failed attempt must
                // restart from /auth/external-link.
                await httpContext.SignOutAsync(IdentityConstants.ExternalScheme);

                if (result.Succeeded)
                {
                    logger.LogInformation("{Endpoint} '{User}' linked {Provider}",
                        httpContext.Request.Path, user.Username, info.LoginProvider);
                    return Results.Redirect(target);
                }

                // The LoginAlreadyAssociated error code becomes "already_linked"; any other
                // failure becomes "link_failed".
                var alreadyLinked = result.Errors.Any(e => e.Code == "LoginAlreadyAssociated");
                logger.LogWarning("{Endpoint} could not link {Provider} to '{User}': {Errors}",
                    httpContext.Request.Path, info.LoginProvider, user.Username,
                    string.Join(", ", result.Errors.Select(e => e.Description)));
                return Results.Redirect(ReturnWithLinkError(target, alreadyLinked ? "already_linked" : "link_failed"));
            })
            .WithName("ExternalLinkComplete")
            .WithTags("Authentication")
            .WithSummary("Finishes a link-intent external login (Action=LinkLoginCallback).")
            .WithDescription("Binds the pending external identity to the already-authenticated user — server-side, without signing anyone in — then redirects back to the return URL, carrying a link error when linking fails.")
            .Produces(StatusCodes.Status302Found)
            .RequireAuthorization();

            // The request is a complex type bound from the JSON body, carrying Provider and Key.
            routes.MapPost("/auth/external-unlink", async (
                UnlinkExternalLoginRequest request,
                HttpContext httpContext,
                [FromServices] SignInManager<Selravo.Pulse.Domain.Users.User> signInManager,
                [FromServices] ILogger<Pulse> logger) =>
            {
                var user = await signInManager.UserManager.GetUserAsync(httpContext.User);
                if (user is null)
                {
                    return Results.Unauthorized();
                }

                if (string.IsNullOrWhiteSpace(request.Provider) || string.IsNullOrWhiteSpace(request.Key))
                {
                    return Results.BadRequest("A provider and key are required.");
                }

                var logins = await signInManager.UserManager.GetLoginsAsync(user);
                // The login count includes the one being removed: an account with one provider
                // login and no password is refused, while two logins or a set password allow the
                // removal.
                if (logins.Count <= 1 && !await signInManager.UserManager.HasPasswordAsync(user))
                {
                    logger.LogWarning("{Endpoint} refused to unlink the last login of password-less account '{User}'",
                        httpContext.Request.Path, user.Username);
                    return Results.BadRequest("This is the only way you can sign in. Set a password first, then unlink it.");
                }

                var result = await signInManager.UserManager.RemoveLoginAsync(user, request.Provider, request.Key);
                if (!result.Succeeded)
                {
                    logger.LogWarning("{Endpoint} could not unlink {Provider} from '{User}': {Errors}",
                        httpContext.Request.Path, request.Provider, user.Username,
                        string.Join(", ", result.Errors.Select(e => e.Description)));
                    return Results.BadRequest("That external login could not be removed.");
                }

                logger.LogInformation("{Endpoint} '{User}' unlinked {Provider}",
                    httpContext.Request.Path, user.Username, request.Provider);
                return Results.Ok();
            })
            .WithName("ExternalUnlink")
            .WithTags("Authentication")
            .WithSummary("Unlinks an external login from the signed-in user.")
            .WithDescription("Server-side unlink used by the account pages. Refuses to remove the last sign-in method of an account that has no password.")
            .Produces(StatusCodes.Status200OK)
            .RequireAuthorization();

            // Anonymous, so calling it without a cookie still redirects.
            routes.MapGet("/auth/logout", async (
                HttpContext httpContext,
                SignInManager<Selravo.Pulse.Domain.Users.User> signInManager,
                IPulse pulse,
                CancellationToken cancellationToken) =>
            {
                // Signs out through Identity's SignInManager before any redirect is chosen.
                await signInManager.SignOutAsync();

                // post_logout_redirect_uri takes precedence; redirect_uri is the fallback, and ""
                // results when neither is present.
                var redirectUri = httpContext.Request.Query["post_logout_redirect_uri"].FirstOrDefault()
                    ?? httpContext.Request.Query["redirect_uri"].ToString();

                var clients = await pulse.Clients.GetAllAsync();

                // The URI is used only if IsAllowedPostLogoutRedirectUri accepts it for this host
                // and the registered clients; otherwise the user is sent to "/".
                return IsAllowedPostLogoutRedirectUri(redirectUri, httpContext.Request.Host, clients)
                    ? Results.Redirect(redirectUri)
                    : Results.Redirect("/");
            })
            .WithName("Logout")
            .WithTags("Authentication")
            .WithSummary("Logs out the user.")
            .WithDescription("Signs out the user associated with the Authentication Cookie.")
            .Produces(StatusCodes.Status200OK)
            .AllowAnonymous();

            // Mapped with AllowAnonymous, so a request without a "sub" claim reaches the handler
            // and gets the EntityInvalidName error as its HTTP result instead of a challenge.
            routes.MapGet("/identity/user/me", async (HttpContext httpContext, ISender sender, CancellationToken cancellationToken) =>
            {
                var sub = httpContext.User?.FindFirstValue("sub");
                if (sub is null)
                {
                    return Error.EntityInvalidName(nameof(Selravo.Pulse.Domain.Users.User), "-").ToHttpResult();
                }

                // The user is looked up by the "sub" value, which the login endpoint sets to the
                // user's id.
                var query = new GetUserQuery(sub);
                var result = await sender.Send(query, cancellationToken);

                return result.IsSuccess ? Results.Ok(result.Value) : result.Error.ToHttpResult();
            })
            .WithName("GetAuthenticatedUser")
            .WithTags("Users")
            .WithSummary("Gets the currently authenticated user.")
            .WithDescription("Returns information about the user associated with the Authentication Cookie.")
            .Produces<UserDto>(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status500InternalServerError)
            .AllowAnonymous();

            return routes;
        }

        // Mapped separately from MapPulseEndpoints, so this route exists only when the host also
        // calls this method.
        public IEndpointRouteBuilder MapIdentityRevocationEndpoint()
        {
            routes.MapPost("/identity/revocation", async (HttpContext httpContext, ISender sender, CancellationToken cancellationToken) =>
            {
                // Besides RequireAuthorization, the caller must hold the pulse:administrator role;
                // a signed-in user without it gets 401 rather than 403.
                if (httpContext.User is not { } principal || !principal.IsInRole("pulse:administrator"))
                {
                    return Results.Unauthorized();
                }

                if (!httpContext.Request.HasFormContentType)
                {
                    return Results.BadRequest(Error.ExpectedFormData);
                }

                var form = httpContext.Request.Form;
                // A missing token field is sent as "" and left to the handler to reject.
                form.TryGetValue("token", out var token);

                var command = new RevokeTokenCommand(token.ToString());
                var result = await sender.Send(command, cancellationToken);

                // Success returns an empty 200; failures are converted by ToHttpResult.
                return result.IsSuccess ? Results.Ok() : result.Error.ToHttpResult();
            })
            .WithName("Revoke")
            .WithTags("Authentication")
            .WithSummary("Revokes an Access Token or Refresh Token.")
            .WithDescription("The token to revoke is provided by the token request.")
            .Accepts(typeof(string), "application/x-www-form-urlencoded")
            .Produces<string>(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status401Unauthorized)
            .RequireAuthorization();

            return routes;
        }
    }

    /// <summary>
    /// Replaces every underscore with an apostrophe and turns null into "": "a_b" becomes "a'b".
    /// Both external-login endpoints pass the provider name through it before using it as a scheme.
    /// </summary>
    private static string TemporaryFluentButtonFix(string? provider)
    {
        return provider?.Replace('_', '\'') ?? string.Empty;
    }
}
