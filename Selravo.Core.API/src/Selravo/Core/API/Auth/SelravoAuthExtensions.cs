using System.Net.Http;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Selravo.Core.API.PulseSetup;
using Selravo.Core.Configuration;

namespace Selravo.Core.API.Auth
{
    /// <summary>
    /// Turns on OIDC sign-in and bearer validation on a Selravo product, pointing at
    /// Pulse as the OpenID Connect provider.
    ///
    /// Configure this BEFORE <c>app.Build()</c>:
    /// <code>
    /// builder.AddSelravoAuth(product: "Flow",
    ///     extraPolicies: policy => policy.AddPolicy("WriteAccess",
    ///         rule => rule.RequireRole("flow:author", "flow:publisher", "flow:administrator")));
    /// </code>
    ///
    /// Then protect the endpoints the product owns:
    /// <code>
    /// api.MapGet("/", handler).RequireSelravoApiAuth(app.Configuration);
    /// </code>
    ///
    /// <b>Name the claim type.</b> <c>MapInboundClaims = false</c> stops the handler
    /// from renaming claims to XML-schema names, so the subject still arrives as <c>sub</c>.
    ///
    /// <b>Keep both the challenge and the redirect sending the client id.</b> Every request
    /// to Pulse carries the client id read from the live configuration.
    /// </summary>
    public static class SelravoAuthExtensions
    {
        /// <summary>
        /// Registers cookie sign-in, OIDC challenge and bearer validation for one product, plus the
        /// base policies. Call once per product, before the app is built; the product name is part
        /// of the scheme, cookie and logger names.
        /// </summary>
        public static WebApplicationBuilder AddSelravoAuth(
            this WebApplicationBuilder builder,
            string product,
            Action<AuthorizationOptions>?        extraPolicies      = null,
            Action<JwtBearerOptions>?            configureJwtBearer = null,
            Action<CookieAuthenticationOptions>? configureCookie    = null)
        {
            ArgumentNullException.ThrowIfNull(builder);
            ArgumentException.ThrowIfNullOrWhiteSpace(product);

            // With auth off, the services are still registered so UseAuthentication and
            // UseAuthorization resolve, and the disabled provider answers every policy lookup.
            if (!PulseConnection.IsAuthEnabled(builder.Configuration))
            {
                builder.Services.AddAuthentication();
                builder.Services.AddAuthorization();
                builder.Services.AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationPolicyProvider, DisabledAuthProvider>();
                return builder;
            }

            // The address is checked only when auth is on, so a host with auth disabled may leave
            // Pulse unconfigured.
            var pulse = PulseConnection.FromConfiguration(builder.Configuration, product);
            if (!pulse.AddressIsConfigured)
            {
                throw new InvalidOperationException(
                    "Pulse Host and Port is required when authentication is enabled");
            }
            // Kept so the events and validators below can re-read the client id and secret on each
            // request instead of the values captured at startup.
            var configuration = builder.Configuration;

            // One probe per host, shared by every request that needs it. The timeout is ours
            // rather than the framework's 100 seconds.

            builder.Services.AddSingleton(new PulseClientProbe(new HttpClient { Timeout = TimeSpan.FromSeconds(15) }));

            // Namespaced per product: a shared scheme would let two products on the same host
            // overwrite each other's session cookie.

            var cookieScheme = CookieSchemeFor(product);
            // Category per product, so bearer failures from two products on one host log apart.
            var loggerCategory = "Selravo." + product + ".JwtBearer";
            var isDevelopment = builder.Environment.IsDevelopment();

            builder.Services
                .AddAuthentication(options =>
                {
                    // One scheme signs in AND answers: a Razor page and an API call in the same
                    // application want the same identity.

                    options.DefaultScheme          = cookieScheme;
                    options.DefaultSignInScheme    = cookieScheme;
                    // Unauthenticated cookie requests are challenged through OIDC, which redirects
                    // to Pulse; API endpoints avoid that by naming the Bearer scheme in their
                    // policy.
                    options.DefaultChallengeScheme = "OpenIdConnect";
                })
                .AddCookie(cookieScheme, options =>
                {
                    // The cookie NAME is the scheme.
                    options.Cookie.Name = cookieScheme;
                    // Runs last, so a product's own cookie settings override the name set above.
                    configureCookie?.Invoke(options);
                })
                .AddOpenIdConnect("OpenIdConnect", options =>
                {
                    // These startup values are only the defaults; the events below replace the
                    // client id and secret with the live configuration on each round trip.
                    options.Authority    = pulse.Authority;
                    options.ClientId     = pulse.ClientId;
                    options.ClientSecret = pulse.ClientSecret;
                    // Outside Development, Pulse metadata must come over HTTPS.
                    options.RequireHttpsMetadata = !isDevelopment;

                    // The correlation cookie has to survive the cross-site return to `/callback`,
                    // so it is sent with `SameSite=None` and only over HTTPS.

                    options.CorrelationCookie.SameSite      = SameSiteMode.None;
                    options.CorrelationCookie.SecurePolicy  = CookieSecurePolicy.Always;

                    // Authorization code flow with the code in the query string, returned to the
                    // callback path below.
                    options.ResponseType = "code";
                    options.ResponseMode = "query";
                    // Keeps the tokens in the cookie's authentication properties, so the session
                    // can present them later.
                    options.SaveTokens = true;
                    options.GetClaimsFromUserInfoEndpoint = false;                        // the access token's claims suffice
                    options.Scope.Add("openid");
                    options.Scope.Add("profile");
                    options.MapInboundClaims = false;                    // keep `sub`, not its XML-schema spelling
                    options.TokenValidationParameters.NameClaimType = "name";

                    // Pulse returns the user to `/callback` rather than the default `/signin-oidc`.

                    options.CallbackPath = "/callback";

                    // This replaces the whole validation object, so the NameClaimType set above is
                    // lost and has to be repeated inside it.
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        NameClaimType            = "name",
                        ValidateIssuerSigningKey = false,
                        ValidateIssuer           = true,
                        ValidateAudience         = true,
                        AudienceValidator        = (audiences, _, _) =>
                            audiences.Contains(PulseConnection.FromConfiguration(configuration, product).ClientId, StringComparer.Ordinal),
                        ValidateLifetime         = true,
                        ClockSkew                = TimeSpan.Zero,
                    };

                    // Assigning a new events object drops any handlers set before this point.
                    options.Events = new OpenIdConnectEvents
                    {
                        OnRedirectToIdentityProvider = context =>
                        {
                            // Read at redirect time so a client id changed in configuration takes
                            // effect without a restart.
                            context.ProtocolMessage.ClientId = PulseConnection.FromConfiguration(configuration, product).ClientId;
                            return Task.CompletedTask;
                        },
                        OnRedirectToIdentityProviderForSignOut = context =>
                        {
                            context.ProtocolMessage.ClientId = PulseConnection.FromConfiguration(configuration, product).ClientId;
                            return Task.CompletedTask;
                        },
                        OnAuthorizationCodeReceived = context =>
                        {
                            // Null when there is no token endpoint request to amend; then nothing
                            // is changed.
                            var message = context.TokenEndpointRequest;
                            if (message is not null)
                            {
                                var live = PulseConnection.FromConfiguration(configuration, product);
                                message.ClientId     = live.ClientId;
                                // The code is redeemed with the live client credentials.

                                message.ClientSecret = live.ClientSecret;
                            }
                            return Task.CompletedTask;
                        },

                        // A failed remote sign-in asks Pulse whether it refused this host's client;
                        // if it did, the user is sent to the setup form rather than an error page.

                        OnRemoteFailure = async context =>
                        {
                            // The probe uses the live credentials, the same ones the failed
                            // sign-in just sent.
                            var live = PulseConnection.FromConfiguration(configuration, product);
                            var client = context.HttpContext.RequestServices.GetRequiredService<PulseClientProbe>();
                            var result = await client.ProbeAsync(
                                live.TokenEndpoint, live.ClientId, live.ClientSecret, context.HttpContext.RequestAborted);
                            // Both Ok and Unreachable fall through, so a Pulse outage is never
                            // reported as a refused client.
                            if (result.State != PulseClientState.Rejected)
                            {
                                // Anything but a refusal keeps the default failure handling.

                                return;
                            }

                            SelravoAuthExtensions.Logger(context.HttpContext, "Selravo." + product + ".OpenIdConnect")
                                .LogWarning(
                                    "Sign-in failed because Pulse refused this host's client '{ClientId}': {Reason}. Sending the user to the setup form.",
                                    live.ClientId, result.Message);
                            // The root is where the setup form is shown; HandleResponse stops the
                            // default failure handling from writing an error.
                            context.Response.Redirect("/");
                            context.HandleResponse();
                        },
                        OnSignedOutCallbackRedirect = context =>
                        {
                            // After sign-out the user always lands on the root instead of a return
                            // URL.
                            context.Response.Redirect("/");
                            context.HandleResponse();
                            return Task.CompletedTask;
                        },
                    };
                })
                .AddJwtBearer("Bearer", options =>
                {
                    options.Authority = pulse.Authority;
                    // Audience is also enforced by the validator below against the live client id,
                    // so a changed id is honoured without a restart.
                    options.Audience  = pulse.ClientId;
                    options.RequireHttpsMetadata = !isDevelopment;                         // plain http metadata only in Development
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer           = true,
                        ValidateAudience         = true,
                        AudienceValidator        = (audiences, _, _) =>
                            audiences.Contains(PulseConnection.FromConfiguration(configuration, product).ClientId, StringComparer.Ordinal),
                        ValidateLifetime         = true,
                        ClockSkew                = TimeSpan.Zero,                          // no grace wanted
                        ValidateIssuerSigningKey = true,
                    };
                    options.Events = new JwtBearerEvents
                    {
                        OnAuthenticationFailed = context =>
                        {
                            SelravoAuthExtensions.Logger(context.HttpContext, loggerCategory)
                                .LogWarning(
                                    context.Exception,
                                    "JWT authentication failed for {Method} {Path}: {Reason}",
                                    context.Request.Method,
                                    context.Request.Path,
                                    context.Exception.Message);
                            return Task.CompletedTask;
                        },

                        // By default a 401 leaves no trace of its cause.

                        OnChallenge = context =>
                        {
                            SelravoAuthExtensions.Logger(context.HttpContext, loggerCategory)
                                .LogWarning(
                                    "JWT challenge (401) for {Method} {Path}: Authorization header {HeaderState}; error={Error}; description={Description}",
                                    context.Request.Method,
                                    context.Request.Path,
                                    SelravoAuthExtensions.DescribeAuthorizationHeader(context.Request),
                                    context.Error,
                                    context.ErrorDescription);
                            return Task.CompletedTask;
                        },
                    };
                    // Runs last, so a product can replace the events or validation parameters set
                    // above.
                    configureJwtBearer?.Invoke(options);
                });

            // Three base policies; the product adds its own through extraPolicies.

            builder.Services.AddAuthorization(options =>
            {
                // Requires the Bearer scheme, so a signed-in cookie alone does not pass this
                // policy.
                options.AddPolicy("ApiAccess", policy =>
                {
                    // API callers present a bearer token, not the cookie.

                    policy.AuthenticationSchemes.Add("Bearer");
                    policy.RequireAuthenticatedUser();
                });
                options.AddPolicy("UiAccess", policy =>
                {
                    // Checked on the default scheme, the product's cookie.
                    policy.RequireAuthenticatedUser();
                });
                // RequireRole also implies an authenticated user on the cookie scheme.
                options.AddPolicy("UiAdministratorAccess", policy =>
                {
                    // Host settings are UI operations, checked on the default (cookie) scheme.
                    policy.RequireRole("pulse:administrator");
                });
                // Runs after the base policies, so a product policy with the same name replaces
                // the base one.
                extraPolicies?.Invoke(options);
            });

            // Self-description on every JSON 401/403, so a remote caller is not left inferring
            // the sign-in address from the OpenAPI document.

            builder.Services.AddSelravoChallengeShape();

            return builder;
        }

        /// <summary>
        /// Exposed so the product can ask whether ITS OWN cookie is signed in.
        /// </summary>
        public static string CookieSchemeFor(string product) => "Selravo." + product + ".Auth";

        /// <summary>
        /// With auth off the endpoints are left open; with auth on they require a bearer token
        /// through ApiAccess.
        /// </summary>
        public static TBuilder RequireSelravoApiAuth<TBuilder>(
            this TBuilder builder,
            IConfiguration configuration)
            where TBuilder : Microsoft.AspNetCore.Builder.IEndpointConventionBuilder
        {
            if (!PulseConnection.IsAuthEnabled(configuration))
            {
                return builder;
            }

            return builder.RequireAuthorization(AuthPolicies.ApiAccess);
        }

        /// <summary>
        /// No token, a token without the Bearer scheme, and a token that fails validation are three
        /// different diagnoses, so the log has to say which one it is.
        /// </summary>
        private static string DescribeAuthorizationHeader(HttpRequest request)
        {
            // Empty when the header is missing, so missing and blank report the same way.
            var header = request.Headers.Authorization.ToString();
            if (string.IsNullOrEmpty(header))
            {
                return "ABSENT";
            }

            // Only the first 8 characters of a non-Bearer header are logged, never the full value;
            // the Bearer case logs only the token length, e.g. "Bearer abc" gives length 3.
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? $"Bearer token present (length {header.Length - "Bearer ".Length})"
                : "present but NOT a 'Bearer ' scheme (starts '" + header[..Math.Min(8, header.Length)] + "...')";
        }

        /// <summary>
        /// The logger is resolved from the request's services for the given category.
        /// </summary>
        private static ILogger Logger(HttpContext context, string category)
            => context.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger(category);

    }
}
