using System.Security.Claims;

using MediatR;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using static Microsoft.AspNetCore.Http.TypedResults;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;


using Selravo.Pulse.App;
using Selravo.Pulse.Auth;
using Selravo.Pulse.Extensions;
using Selravo.Pulse.Shared.Auth;
using Selravo.Pulse.Shared.Users;

using Selravo.Core.Agent.Api;
using Selravo.Core.Host.Licensing;

using Selravo.Pulse.Domain.Users;
using Selravo.Pulse.Domain.Clients;
using Microsoft.Extensions.Caching.Memory;

namespace Selravo.Pulse;

public static partial class PulseEndpoints
{
    private const string SpaRoot = "/";

    public static IEndpointRouteBuilder MapApp(this IEndpointRouteBuilder builder, IConfiguration configuration)
    {
        var app = builder.MapGroup("/app");

        app.MapGet("/me", static IResult (HttpContext context) => Ok(new
        {
            context.User.Identity?.IsAuthenticated,
            AccessToken = context.User.SelectIdentityProfile().FindFirst(ClaimTypes.Authentication)?.Value,
            Claims = context.User.Claims.Select(claim => new
            {
                claim.Type,
                claim.ValueType,
                claim.Value
            })
        }));

        app.MapGet("/_authcheck", IResult (HttpContext context) => Ok(new { Authorized = true }));

        app.MapPost("/login", async Task<IResult> (LoginRequest model, HttpContext context, [FromServices] SignInManager<Domain.Users.User> signInManager, [FromServices] ILogger<Pulse> logger) =>
        {
            var sanitizedUsername = model.Username.SanitizeLogInput();

            logger.InformationLogin($"Attempting login {sanitizedUsername}...");

            var result = await signInManager.PasswordSignInAsync(model.Username, model.Password, isPersistent: true, lockoutOnFailure: false);

            if (result.Succeeded)
            {
                return Ok();
            }

            return Unauthorized();
        }).DisableAntiforgery();

        app.MapAppOverview();
        app.MapAppClients();
        app.MapAppUsers();
        app.MapAppInstances();
        app.MapAppMessages();
        app.MapAppCertificates(configuration);
        app.MapAppGage();
        app.MapHostSettingsEndpoints(configuration);
        InstanceInfoAppEndpoints.MapInstanceInfoEndpoints(app, configuration);

        builder.MapSelravoLicense("Pulse", configuration.IsAuthEnabled());

        return builder;
    }

    private static bool IsLocalSpaReturnUrl(string? returnUrl)
        => !string.IsNullOrEmpty(returnUrl)
           && returnUrl.StartsWith('/')
           && !returnUrl.StartsWith("//")
           && !returnUrl.StartsWith("/\\");
    private static string SafeReturnUrl(string? returnUrl) => IsLocalSpaReturnUrl(returnUrl) ? returnUrl! : SpaRoot;
    private static string SignInWithError(string code) => QueryHelpers.AddQueryString("/sign-in", "error", code);
    private static string RegisterWithReturnUrl(string returnUrl) => QueryHelpers.AddQueryString("/register", "returnUrl", returnUrl);
    private static string ReturnWithLinkError(string returnUrl, string? code) => code is null ? returnUrl : QueryHelpers.AddQueryString(returnUrl, "linkError", code);

    private static ExternalInfoDto BuildExternalInfo(ExternalLoginInfo info)
    {
        var claims = info.Principal;
        var name = claims.FindFirstValue(ClaimTypes.Name);
        var email = claims.FindFirstValue(ClaimTypes.Email);
        var given = claims.FindFirstValue(ClaimTypes.GivenName);
        var last = claims.FindFirstValue(ClaimTypes.Surname);

        return new ExternalInfoDto(info.LoginProvider, info.ProviderDisplayName ?? info.LoginProvider, StripWhitespace(name ?? email ?? string.Empty), given ?? string.Empty, last ?? string.Empty, email);
    }

    private static string StripWhitespace(string value) => new(value.Where(c => !char.IsWhiteSpace(c)).ToArray());

#if PULSE_EARLIER_AUTH_ROUTES // An earlier generation of the external-login routes, replaced by the /app/api/auth endpoints; kept out of the build.
    internal static IEndpointRouteBuilder MapExternalLogin(this IEndpointRouteBuilder app)
    {
        app.MapGet("/external-providers", async Task<IResult> ([FromServices] SignInManager<Domain.Users.User> signInManager, [FromServices] IConfiguration configuration) => Ok((await signInManager.GetExternalAuthenticationSchemesAsync())
           .Where(a => configuration.ExternalLoginEnabled(a.Name))
           .Select(a => new { a.Name, a.DisplayName, a.HandlerType })));

        app.MapGet("/external-login", IResult (SignInManager<Domain.Users.User> signInManager, string returnUrl, string provider) =>
        {
            if(string.IsNullOrWhiteSpace(provider))
            {
                return BadRequest();
            }

            var redirectUrl = $"/api/app/external-callback?returnUrl={Uri.EscapeDataString(returnUrl)}";

            var properties = signInManager.ConfigureExternalAuthenticationProperties(provider, redirectUrl);

            return Challenge(properties, [provider]);
        });

        app.MapGet("/external-callback", async Task<IResult> ([FromServices] SignInManager<Domain.Users.User> signInManager, string returnUrl) =>
        {
            var safeReturnUrl = SafeReturnUrl(returnUrl);
            var info = await signInManager.GetExternalLoginInfoAsync();
            if (info is null)
            {
                return Redirect(SignInWithError("external_auth_failed"));
            }

            var result = await signInManager.ExternalLoginSignInAsync(info.LoginProvider, info.ProviderKey, isPersistent: true, bypassTwoFactor: true);

            if (result.Succeeded)
            {
                return Redirect(safeReturnUrl);
            }

            if (result.IsLockedOut)
            {
                return Redirect(SignInWithError("locked_out"));
            }

            if (result.RequiresTwoFactor)
            {
                return Redirect(SignInWithError("two_factor_required"));
            }

            // An existing local account is only joined by email when the
            // provider states that it has verified that email.
            if(!string.IsNullOrWhiteSpace(info.Principal.FindFirstValue(ClaimTypes.Email))
                && bool.TryParse(info.Principal.FindFirstValue("email_verified"), out var emailVerified)
                && emailVerified)
            {
                var user = await signInManager.UserManager.FindByEmailAsync(info.Principal.FindFirstValue(ClaimTypes.Email)!);

                if (user != null)
                {
                    await signInManager.UserManager.AddLoginAsync(user, info);
                    await signInManager.SignInAsync(user, isPersistent: true);
                    return Redirect(safeReturnUrl);
                }
            }

            // Provider authenticated but no local account linked: send them to
            // Register (no ASP.NET session cookie), carrying the proof as a
            // signed token. Only if the provider gave us an email.
            var email = info.Principal.FindFirstValue(ClaimTypes.Email);
            if (string.IsNullOrWhiteSpace(email))
            {
                return Redirect(SignInWithError("no_email"));
            }

            var token = ExternalProof.Create(email, info.Principal.FindFirstValue(ClaimTypes.Name) ?? email, info.Principal.FindFirstValue(ClaimTypes.GivenName), info.Principal.FindFirstValue(ClaimTypes.Surname), info.LoginProvider, info.ProviderKey);

            return Redirect(RegisterWithReturnUrl(QueryHelpers.AddQueryString(safeReturnUrl, "external", token)));
        });

        app.MapGet("/external-info", async Task<IResult> ([FromServices] SignInManager<Domain.Users.User> signInManager) =>
        {
            var info = await signInManager.GetExternalLoginInfoAsync();
            if (info is null)
            {
                return Ok(null as ExternalInfoDto);
            }

            return Ok(BuildExternalInfo(info));
        });

        app.MapPost("/register", async Task<IResult> (RegisterRequest model, HttpContext context, SignInManager<Domain.Users.User> signInManager, ILogger<Pulse> logger) =>
        {
            var sanitizedEmail = model.Email.SanitizeLogInput();

            logger.InformationRegister($"Attempting Register {sanitizedEmail}...");

            var user = new Domain.Users.User
            {
                UserName = model.Email,
                Email = model.Email,
                Name = model.Name,
                FirstName = model.FirstName,
                LastName = model.LastName
            };

            var result = await signInManager.UserManager.CreateAsync(user, model.Password);

            if (!result.Succeeded)
            {
                return Ok(result.Errors.ToDictionary(x => x.Code, x => x.Description));
            }

            await signInManager.SignInAsync(user, isPersistent: true);

            // Registration arrived from an external provider: link it now
            // that the account exists.
            if (!string.IsNullOrWhiteSpace(model.ExternalProof) && ExternalProof.TryValidate(model.ExternalProof, out var proof) && proof is not null && string.Equals(proof.Email, model.Email, StringComparison.OrdinalIgnoreCase))
            {
                await signInManager.UserManager.AddLoginAsync(user, new(proof.Provider!, proof.ProviderKey!, proof.Provider));
            }

            return Ok(result.Succeeded);
        }).DisableAntiforgery();

        MapExternalLink(app);

        return app;
    }

    internal static IEndpointRouteBuilder MapExternalLink(this IEndpointRouteBuilder app)
    {
        app.MapGet("/external-link", async Task<IResult> (HttpContext context, SignInManager<Domain.Users.User> signInManager, [FromQuery] string provider, [FromQuery] string? returnUrl) =>
        {
            if (string.IsNullOrWhiteSpace(provider))
            {
                return TypedResults.BadRequest();
            }

            var safeReturnUrl = SafeReturnUrl(returnUrl);

            var redirectUrl = $"/api/app/external-link-callback?returnUrl={Uri.EscapeDataString(safeReturnUrl)}";

            var properties = signInManager.ConfigureExternalAuthenticationProperties(provider, redirectUrl);

            return TypedResults.Challenge(properties, [provider]);
        }).RequireAuthorization("UiAccess").ExcludeFromDescription();

        // Completes a /external-link challenge.
        app.MapGet("/external-link-callback", async Task<IResult> (HttpContext context, SignInManager<Domain.Users.User> signInManager, ILogger<Pulse> logger, [FromQuery] string? returnUrl) =>
        {
            var safeReturnUrl = SafeReturnUrl(returnUrl);

            var info = await signInManager.GetExternalLoginInfoAsync();
            if (info is null)
            {
                logger.ExternalLinkResult("no_external_info");
                return TypedResults.Redirect(ReturnWithLinkError(safeReturnUrl, "external_link_failed"));
            }

            var user = await signInManager.UserManager.GetUserAsync(context.User);
            if (user is null)
            {
                logger.ExternalLinkResult("no_user");
                return TypedResults.Redirect(ReturnWithLinkError(safeReturnUrl, "external_link_failed"));
            }

            var result = await signInManager.UserManager.AddLoginAsync(user, info);
            if (result.Succeeded)
            {
                logger.ExternalLinkResult("linked", info.LoginProvider);
                return TypedResults.Redirect(safeReturnUrl);
            }

            if (result.Errors.Any(error => error.Code == nameof(IdentityErrorDescriber.LoginAlreadyAssociated)))
            {
                logger.ExternalLinkResult("login_in_use", info.LoginProvider);
                return TypedResults.Redirect(ReturnWithLinkError(safeReturnUrl, "external_login_in_use"));
            }

            logger.ExternalLinkResult("failed", info.LoginProvider);
            return TypedResults.Redirect(ReturnWithLinkError(safeReturnUrl, "external_link_failed"));
        }).RequireAuthorization("UiAccess").ExcludeFromDescription();

        app.MapPost("/external-logins/unlink", async Task<IResult> (UnlinkExternalLoginRequest model, HttpContext context, SignInManager<Domain.Users.User> signInManager, ILogger<Pulse> logger) =>
        {
            var user = await signInManager.UserManager.GetUserAsync(context.User);
            if (user is null)
            {
                return TypedResults.Unauthorized();
            }

            var principal = context.User;

            // With a password, the password must check out; without one, the
            // caller must be authenticated in the UiAccess role.
            if (!string.IsNullOrWhiteSpace(model.Password) ? !(await signInManager.CheckPasswordSignInAsync(user, model.Password, false)).Succeeded : principal.Identity?.IsAuthenticated != true || !principal.IsInRole("UiAccess"))
            {
                logger.ExternalLogin("unlink_denied", user.Email ?? string.Empty);
                return TypedResults.Forbid();
            }

            var result = await signInManager.UserManager.RemoveLoginAsync(user, model.Provider, model.ProviderKey);

            logger.ExternalLogin(result.Succeeded ? "unlinked" : "unlink_failed", user.Email ?? string.Empty, model.Provider);

            return TypedResults.Ok(result.Succeeded);
        }).RequireAuthorization("UiAccess").ExcludeFromDescription();

        return app;
    }
#endif

    public static IEndpointRouteBuilder MapAgent(this IEndpointRouteBuilder app)
    {
        app.MapSelravoAgentEndpoints(
            standard => standard.RequireAuthorization("UiAdministratorAccess"),
            authoring => authoring.RequireAuthorization("UiAdministratorAccess"));

        return app;
    }

    internal static bool IsAllowedPostLogoutRedirectUri(string redirectUri, HostString requestHost, IEnumerable<Client> registeredClients)
    {
        if (string.IsNullOrWhiteSpace(redirectUri))
        {
            return false;
        }

        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var parsedUri))
        {
            return redirectUri.StartsWith('/') && !redirectUri.StartsWith("//") && !redirectUri.StartsWith("/\\");
        }

        var sameOrigin = parsedUri.Host.Equals(requestHost.Host, StringComparison.OrdinalIgnoreCase)
            && parsedUri.Port == (requestHost.Port ?? (parsedUri.Scheme == "https" ? 443 : 80));

        if (sameOrigin)
        {
            return true;
        }

        return registeredClients.Any(c => c.RedirectUris.Any(u =>
            Uri.TryCreate(u, UriKind.Absolute, out var registered)
            && registered.Scheme.Equals(parsedUri.Scheme, StringComparison.OrdinalIgnoreCase)
            && registered.Host.Equals(parsedUri.Host, StringComparison.OrdinalIgnoreCase)
            && registered.Port == parsedUri.Port));
    }

    /// <summary>
    /// Resolves the client credentials for a token request. RFC 6749 s.2.3.1 puts them in the
    /// Authorization header (<c>client_secret_basic</c>, which is what <see cref="BuildOpenIdConfiguration"/>
    /// advertises); the form body is the fallback for clients that cannot.
    /// </summary>
    public static (string ClientId, string ClientSecret) ResolveClientCredentials(string? authorizationHeader, string? formClientId, string? formClientSecret)
        => TryParseBasicCredentials(authorizationHeader, out var clientId, out var clientSecret)
            ? (clientId, clientSecret)
            : (formClientId ?? string.Empty, formClientSecret ?? string.Empty);

    internal static bool TryParseBasicCredentials(string? authorizationHeader, out string clientId, out string clientSecret)
    {
        clientId = string.Empty;
        clientSecret = string.Empty;

        if (string.IsNullOrWhiteSpace(authorizationHeader) || !authorizationHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string decoded;
        try
        {
            decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(authorizationHeader["Basic ".Length..].Trim()));
        }
        catch (FormatException)
        {
            return false;
        }

        // Split at the FIRST colon only; RFC 6749 form-encodes the client id and secret before
        // Basic encoding, so both parts are unescaped afterwards.
        var separator = decoded.IndexOf(':');
        if (separator < 0)
        {
            return false;
        }

        clientId = Uri.UnescapeDataString(decoded[..separator]);
        clientSecret = Uri.UnescapeDataString(decoded[(separator + 1)..]);

        return clientId.Length > 0;
    }

#if PULSE_EARLIER_AUTH_ROUTES // An earlier generation of the /auth routes, replaced by MapPulseEndpoints and MapAuthEndpoints; kept out of the build.
    public static IEndpointRouteBuilder MapAuth(this IEndpointRouteBuilder builder)
    {
        var app = builder.MapGroup("/auth");

        app.MapPost("/token", async Task<IResult> (HttpContext context, ISender sender, IConfiguration configuration, ILoggerFactory loggerFactory, CancellationToken cancellationToken) =>
        {
            var request = context.GetOpenIddictServerRequest() ?? throw new InvalidOperationException("OpenIddict server request is missing.");

            var (clientId, clientSecret) = ResolveClientCredentials(context.Request.Headers.Authorization, request.ClientId, request.ClientSecret);

            loggerFactory.CreateLogger("Selravo.Pulse.Auth")
                .LogInformation("Token request: grant={Grant}, client={ClientId}, secretPresent={SecretPresent}", request.GrantType, clientId, !string.IsNullOrEmpty(clientSecret));

            TokenRequestResult result;
            if (request.IsClientCredentialsGrantType())
            {
                if (string.IsNullOrEmpty(clientSecret))
                {
                    return BadRequest(new OpenIddictResponse { Error = Errors.InvalidClient, ErrorDescription = "The client secret is required." });
                }

                result = await sender.Send(new ClientCredentialsGrantCommand(clientId, clientSecret));
            }
            else if ((request.IsAuthorizationCodeGrantType() || request.IsRefreshTokenGrantType()) && !string.IsNullOrEmpty(clientId))
            {
                var redirectUri = request.RedirectUri;

                if (request.IsAuthorizationCodeGrantType() && string.IsNullOrWhiteSpace(redirectUri))
                {
                    return BadRequest(new OpenIddictResponse { Error = Errors.InvalidClient, ErrorDescription = "The redirect URI must be provided" });
                }

                result = request.IsRefreshTokenGrantType()
                    ? await sender.Send(new RedeemRefreshTokenCommand(clientId, request.RefreshToken))
                    : await sender.Send(new CodeExchangeGrantCommand(clientId, clientSecret, redirectUri!, request.Code));
            }
            else
            {
                loggerFactory.CreateLogger("Selravo.Pulse.Auth")
                    .LogWarning("Token request unsupported: grant={Grant}, client={ClientId}", request.GrantType, clientId);
                return BadRequest();
            }

            return result.Map<IResult>(
                response => Ok(new TokenResponseDto(response.Token, response.RefreshToken)),
                response => BadRequest(response.Response));
        } )
        .Accepts<object>("application/x-www-form-urlencoded")
        .Produces<TokenResponseDto>(200)
        .Produces(400)
        .Produces(500)
        .WithSummary("Request an Access Token")
        .WithTags("Identity");

        app.MapGet("/authorize", async Task<IResult> (HttpContext context, IPulse authService, ILogger<Pulse> logger, IConfiguration configuration, CancellationToken cancellationToken) =>
        {
            var appCache = context.RequestServices.GetRequiredService<IMemoryCache>();

            var reauthHint = context.Request.Query["reauthenticate"].FirstOrDefault() ?? context.Request.Query["prompt"].FirstOrDefault();
            var callerParameters = context.Request.Query
                .Where(query => !query.Key.StartsWith("osso.", StringComparison.Ordinal)
                    && !string.Equals(query.Key, "reauthenticate", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(query.Key, "prompt", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(query => query.Key, query => query.Value.ToString());

            var remoteIp = context.Connection.RemoteIpAddress;
            var isLoopbackRequest = remoteIp is not null && System.Net.IPAddress.IsLoopback(remoteIp);

            // A fresh login just ran in this request.
            var justAuthenticated = context.Request.Query.ContainsKey("__src");

            var request = new AuthorizationRequestParameters(context.Request.Query["response_type"].ToArray(), context.Request.Query["client_id"].FirstOrDefault(), context.Request.Query["scope"].FirstOrDefault(), context.Request.Query["resource"].FirstOrDefault(), context.Request.Query["nonce"].FirstOrDefault(), reauthHint, callerParameters);

            // While local sign-in is enabled, a request without
            // os_client_redirect_uri drops the launcher's os_client_uri and
            // os_client_userid parameters.
            if (Selravo.Pulse.Auth.AuthExtensions.IsLocalSignInEnabled(configuration)
                && !string.IsNullOrWhiteSpace(request.ClientId)
                && !request.Parameters.ContainsKey("os_client_redirect_uri"))
            {
                request = request with { Parameters = request.Parameters
                    .Where(kv => kv.Key != "os_client_uri" && kv.Key != "os_client_userid")
                    .ToDictionary(kv => kv.Key, kv => kv.Value) };
            }

            var outcome = await authService.Authorize(request, isAuthenticated: context.User.Identity?.IsAuthenticated == true);

            if (outcome is PulseSignInRedirect signInRedirect)
            {
                return Redirect(signInRedirect.Target);
            }

            if (outcome is not PulseChallengeRequired required)
            {
                // Server-side re-issue: the handler already resolved the target.
                if (outcome is PulseRequestReissued reissued)
                {
                    return Redirect(reissued.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? reissued.Target : "/");
                }

                return BadRequest();
            }

            // A challenge is deferred right after authentication, or for a
            // local first-party portal whose render state allows it.
            var isLocalPortal = isLoopbackRequest
                && !string.IsNullOrEmpty(required.LaunchedClientUri)
                && Uri.TryCreate(required.LaunchedClientUri, UriKind.Absolute, out var launchedClientUri)
                && (launchedClientUri.IsLoopback
                    || string.Equals(launchedClientUri.Host, context.Request.Host.Host, StringComparison.OrdinalIgnoreCase));

            // The creation state the client echoes in os_client_creation_state
            // marks a new render cycle.
            var creationState = RenderState.PickVerified(
                local: required.CreationState,
                localValidForExternal: false,
                external: request.Parameters.TryGetValue("os_client_creation_state", out var cs) ? cs.ToString() : null,
                externalTrusted: false,
                externalLooksLocal: false,
                sessionCount: null,
                session: appCache.Get<string>(StaticAppEndpoints.HandledStateKey));

            if (justAuthenticated || StaticAppEndpoints.ShouldDeferChallenge(isLocalPortal, creationState, appCache.Get<string>(StaticAppEndpoints.HandledStateKey)))
            {
                if (justAuthenticated)
                {
                    appCache.Remove(StaticAppEndpoints.HandledStateKey);
                    logger.UiAccess($"Silent authorize redirect resuming after authentication (defer): {required.Target}");
                }
                else
                {
                    if (creationState is not null)
                    {
                        appCache.Remove(StaticAppEndpoints.HandledStateKey);
                        logger.UiAccess($"Silent authorize redirect resuming after new render state (defer): {required.Target}");
                    }
                    else
                    {
                        logger.UiAccess($"Silent authorize redirect deferred (no challenge yet): {required.Target}");
                    }
                }

                return Redirect(required.Target);
            }

            logger.UiAccess($"Silent authorize redirect (no interactive challenge needed): {required.Target}");

            return Redirect(PulsePublicOrigin.EncodeDeepLink(required.Target));
        }).RequireAuthorization().ExcludeFromDescription();

        app.MapPost("/login", async Task<IResult> (HttpContext context, ISender sender, ILogger<Pulse> logger, CancellationToken cancellationToken) =>
        {
            var request = context.GetOpenIddictServerRequest() ?? throw new InvalidOperationException("OpenIddict server request is missing.");

            TokenRequestResult result;

            if (!request.IsPasswordGrantType())
            {
                return BadRequest();
            }

            result = await sender.Send(new PasswordGrantCommand(request.Username!, request.Password!));

            return result.Map<IResult>(response => Ok(response.Token), response => Unauthorized());
        })
        .Accepts<object>("application/x-www-form-urlencoded")
        .ExcludeFromDescription();

        app.MapPost("/PerformExternalLogin", async Task<IResult> (HttpContext context, SignInManager<Domain.Users.User> signInManager, string provider, string returnUrl, ILogger<Pulse> logger, CancellationToken cancellationToken) =>
        {
            var redirectUrl = $"/api/auth/LinkExternalLogin?returnUrl={returnUrl.UrlEncode()}";

            var properties = signInManager.ConfigureExternalAuthenticationProperties(provider, redirectUrl);

            return Challenge(properties, [provider]);
        })
        .Accepts<object>("application/x-www-form-urlencoded")
        .ExcludeFromDescription();

        app.MapMethods("/LinkExternalLogin", [HttpMethods.Get, HttpMethods.Post], async Task<ChallengeHttpResult> (HttpContext context, SignInManager<Domain.Users.User> signInManager, string returnUrl) =>
        {
            var info = await signInManager.GetExternalLoginInfoAsync();
            var user = signInManager.UserManager.GetUserAsync(context.User);

            if (info is not null)
            {
                await user.RecycleOnceContinueWith(found =>
                {
                    return signInManager.UserManager.AddLoginAsync(found, info);
                });
            }

            return Challenge(new AuthenticationProperties { RedirectUri = SafeReturnUrl(returnUrl) });
        })
        .Accepts<object>("application/x-www-form-urlencoded")
        .ExcludeFromDescription()
        .RequireAuthorization();

        app.MapGet("/logout", async Task<IResult> (HttpContext context, SignInManager<Domain.Users.User> signInManager, IPulse authService, CancellationToken cancellationToken) =>
        {
            var request = context.GetOpenIddictServerRequest();

            var logoutRequest = PulseEndSessionRequest.FromContext(
                postLogoutRedirectUri: request?.PostLogoutRedirectUri,
                idTokenHint: request?.IdTokenHint ?? context.Request.Query["id_token_hint"].FirstOrDefault(),
                state: request?.State ?? context.Request.Query["state"].FirstOrDefault());

            var result = await authService.Logout(logoutRequest);

            return Redirect(result);
        }).ExcludeFromDescription();

        app.MapGet("/userinfo", async (HttpContext context, ISender sender, CancellationToken cancellationToken) => await sender.Send(new GetClaimsQuery(context.User))
           .RecycleOnceContinueWithNotNull(result => Results.Ok(new UserDto(result.Subject, result.Name, result.Role))))
        .RequireAuthorization()
        .Produces<UserDto>()
        .WithSummary("Get authenticated user's information")
        .WithTags("Identity");

        app.MapGet("/revoke", async (HttpContext context, ISender sender, CancellationToken cancellationToken) =>
        {
            var result = await sender.Send(new RevokeTokenCommand(context.User));

            return result.Match<IResult>(
                _ => Ok(),
                badRequest => BadRequest(badRequest.Response),
                forbid => new StatusCodeHttpResult(StatusCodes.Status401Unauthorized));
        })
        .RequireAuthorization("UiAdministratorAccess")
        .WithSummary("Revoke a token")
        .Produces(200)
        .Produces(400)
        .Produces(401)
        .WithTags("Identity");

        app.MapGet("/.well-known/jwks.json", (ISender sender, CancellationToken cancellationToken)
           => sender.Send(new GetJwksQuery(), cancellationToken).RecycleOnceContinueWithNotNull(value => Results.Ok(value)))
        .Produces<JsonWebKeySet>(200)
        .WithSummary("Get a set of public Json web keys to validate the issued tokens")
        .WithTags("Identity");

        app.MapGet("/.well-known/openid-configuration", (HttpContext context, CancellationToken cancellationToken,
                IConfiguration configuration, ILoggerFactory loggerFactory) =>
        {
            var (baseUrl, issuerUrl, _) = PulsePublicOrigin.Compute(context.Request, configuration);
            var browser = PulsePublicOrigin.ResolveBrowser(context.Request, configuration);
            PulseEndpoints.WarnOnceIfRefused(browser, loggerFactory);

            return Task.FromResult(Results.Ok(PulseEndpoints.BuildOpenIdConfiguration(baseUrl, issuerUrl, browser.BaseUrl)));
        })
        .Produces<OpenIdConnectConfiguration>()
        .WithSummary("Get a list of OpenId metadata for client discovery, including URLs for authorization, token exchange, etc.")
        .WithTags("Identity");
        return builder;
    }
#endif

    // The discovery document is requested again and again - this fires once per distinct refusal,
    // so the operator notices the fallback without the log filling up with it.
    private static string? lastRefusedPublicAddress;

    private static void WarnOnceIfRefused(PulsePublicOrigin browser, ILoggerFactory loggerFactory)
    {
        if (browser.Refused is null || Interlocked.Exchange(ref lastRefusedPublicAddress, browser.Refused) == browser.Refused)
        {
            return;
        }

        loggerFactory.CreateLogger("Selravo.Pulse.PublicAddress").LogWarning(
            "{Key} is not usable: {Reason} Browsers are sent to {Fallback} instead. State an https origin such as https://pulse.example.com:4542, with no path",
            "Auth:PublicAddress", browser.Refused, browser.Origin ?? "the address each caller used");
    }

    public static OpenIdConnectConfiguration BuildOpenIdConfiguration(string baseUrl, string issuerUrl, string? browserBaseUrl = null)
    {
        // Endpoints the user's BROWSER uses (authorize, logout) sit on the
        // browser-facing address. Issuer/token/userinfo/jwks are called by Portal,
        // which reached this document at baseUrl and so keeps that address.
        var browserBase = browserBaseUrl ?? baseUrl;

        var configuration = new OpenIdConnectConfiguration
        {
            Issuer = issuerUrl,
            AuthorizationEndpoint = $"{browserBase}/authorize",
            TokenEndpoint = $"{baseUrl}/token",
            UserInfoEndpoint = $"{baseUrl}/userinfo",
            JwksUri = $"{baseUrl}/.well-known/jwks",
            EndSessionEndpoint = $"{browserBase}/logout"
        };

        configuration.ResponseTypesSupported.Add("code");
        configuration.ResponseTypesSupported.Add("token");
        configuration.ResponseTypesSupported.Add("token id_token");
        configuration.IdTokenSigningAlgValuesSupported.Add(SecurityAlgorithms.RsaSha256);
        configuration.ScopesSupported.Add("openid");
        configuration.ScopesSupported.Add("profile");
        configuration.ScopesSupported.Add("offline_access");
        configuration.ClaimsSupported.Add("sub");
        configuration.ClaimsSupported.Add("name");
        configuration.ClaimsSupported.Add("role");
        configuration.GrantTypesSupported.Add("client_credentials");
        configuration.GrantTypesSupported.Add("authorization_code");
        configuration.GrantTypesSupported.Add("refresh_token");
        configuration.ResponseModesSupported.Add("query");
        configuration.ResponseModesSupported.Add("fragment");
        configuration.ResponseModesSupported.Add("form_post");
        configuration.CodeChallengeMethodsSupported.Add("S256");
        // The two token-endpoint authentication methods a client may use (RFC 8414 §2).
        configuration.TokenEndpointAuthMethodsSupported.Add("client_secret_basic");
        configuration.TokenEndpointAuthMethodsSupported.Add("client_secret_post");

        return configuration;
    }
}
