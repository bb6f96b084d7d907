using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using Selravo.Core.Agent;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Api;
using Selravo.Core.Agent.Providers;
using Selravo.Core.Agent.UiMap;
using Selravo.Core.Configuration;
using Selravo.Core.Host;
using Selravo.Core.Licensing;
using Selravo.Core.Logging.Sinks;
using Selravo.Core.Logging.Streaming;
using Selravo.Core.Metrics;
using Selravo.Portal.Client;
using Selravo.Pulse;
using Selravo.Pulse.App;
using Selravo.Pulse.Application.Auth;
using Selravo.Pulse.Application.Gage;
using Selravo.Pulse.Application.Users;
using Selravo.Pulse.Auth;
using Selravo.Pulse.Configuration;
using Selravo.Pulse.Domain.Users;
using Selravo.Pulse.Services.Agent;
using Selravo.Pulse.Services.Certificates;
using Selravo.Pulse.Services.Gage;
using Selravo.Pulse.Services.Messages;
using Selravo.Pulse.Services.Metrics;
using Selravo.Pulse.Services.Portal;

const string Component = "Pulse";
const string DynamicScheme = "PulseDynamic";

var builder = WebApplication.CreateBuilder(args);

// settings.config: composed from the embedded templates on a first start, migrated afterwards. It
// sits below the environment and the command line, which a Starter uses to hand settings down.
var settingsDirectory = SelravoPathResolver.Resolve(builder.Configuration["Settings"], Component, "Settings");
var settingsFile = PulseSettingsFile.EnsureFromEmbeddedTemplates(settingsDirectory, builder.Environment.EnvironmentName);
if (settingsFile.UnpersistedJson is { } unpersisted)
    builder.Configuration.AddJsonStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(unpersisted)));
else
    builder.Configuration.AddJsonFile(settingsFile.Path, optional: false, reloadOnChange: true);
builder.Configuration.AddEnvironmentVariables();
builder.Configuration.AddCommandLine(args);

var configuration = builder.Configuration;
var certificatesPath = SelravoPathResolver.Resolve(configuration["Certificates"], Component, "Certificates");
var authEnabled = configuration.IsAuthEnabled();

builder.AddStarterShutdownSignal();
builder.AddSelravoKestrelLimits();
builder.AddSelravoDataProtection(certificatesPath, Component);
builder.AddPulseCertificateManagement(certificatesPath);

var services = builder.Services;

// Serilog: the console, a daily file under Logs, and the in-memory sink the log stream publishes from.
var logsPath = SelravoPathResolver.Resolve(configuration["Logs"], Component, "Logs");
services.AddSerilog((_, logger) => logger
    .ReadFrom.Configuration(configuration)
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(logsPath, "pulse-.log"), rollingInterval: RollingInterval.Day)
    .WriteTo.Sink(InMemoryPublishingSink.Instance));

// The host state and its stores, the mediator and the signing keys.
services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblies(typeof(Pulse).Assembly, typeof(SelravoLogHub).Assembly));
services.AddSingleton<IPulse, Pulse>();
services.AddSingleton<IKeyProvider, KeyProvider>();
services.AddMemoryCache();
services.AddHttpContextAccessor();

// Pulse's own certificate and the root CA that signs the components' certificates.
if (configuration.IsAutoManageEnabled())
{
    services.AddSingleton<IPulseRootCAService, PulseRootCAService>();
    services.AddSingleton<PulseCertificateService>();
    services.AddSingleton<IPulseCertificateService>(sp => sp.GetRequiredService<PulseCertificateService>());
    services.AddHostedService(sp => sp.GetRequiredService<PulseCertificateService>());
}
else
{
    services.AddSingleton<IPulseRootCAService, DisabledPulseRootCAService>();
    services.AddSingleton<IPulseCertificateService, DisabledPulseCertificateService>();
}

// Identity: local accounts over Pulse's user store; the browser signs in with the Identity cookie and
// machine clients call with Pulse's own bearer tokens. PulseDynamic picks one per request.
services.AddIdentityCore<User>()
    .AddUserStore<IdentityUserStore>()
    .AddSignInManager();

var authentication = services.AddAuthentication(options =>
    {
        options.DefaultScheme = DynamicScheme;
        options.DefaultChallengeScheme = DynamicScheme;
    })
    .AddPolicyScheme(DynamicScheme, displayName: null, options =>
        options.ForwardDefaultSelector = context => context.Request.CarriesBearerToken()
            ? JwtBearerDefaults.AuthenticationScheme
            : IdentityConstants.ApplicationScheme)
    .AddJwtBearer(options =>
    {
        options.MapInboundClaims = false;
        options.Events = new JwtBearerEvents
        {
            // Hub connections carry their token in the query string.
            OnMessageReceived = context =>
            {
                if (string.IsNullOrEmpty(context.Token) && context.Request.Query.TryGetValue("access_token", out var token))
                    context.Token = token;
                return Task.CompletedTask;
            }
        };
    });
authentication.AddIdentityCookies();
// The app's pages and API are called by the SPA and by tools: they answer 401/403 rather than
// redirecting to a login page that Pulse does not serve.
services.ConfigureApplicationCookie(options =>
{
    options.Events.OnRedirectToLogin = context => { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return Task.CompletedTask; };
    options.Events.OnRedirectToAccessDenied = context => { context.Response.StatusCode = StatusCodes.Status403Forbidden; return Task.CompletedTask; };
});
// The OAuth server's own browser session (/auth/login, then /auth/authorize).
authentication.AddCookie(CookieAuthenticationDefaults.AuthenticationScheme, options => options.LoginPath = "/login");

services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
    .Configure<IKeyProvider>((options, keys) =>
    {
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            IssuerValidator = (issuer, _, _) => string.Equals(issuer, PulseIssuer.Resolve(configuration).Issuer, StringComparison.Ordinal)
                ? issuer
                : throw new SecurityTokenInvalidIssuerException($"Issuer {issuer} is not this Pulse's issuer."),
            ValidateAudience = true,
            ValidAudiences = [Component, AuthExtensions.AdministratorAudience],
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            IssuerSigningKeyResolver = (_, _, _, _) => keys.GetValidationKeysAsync().GetAwaiter().GetResult(),
            RoleClaimType = System.Security.Claims.ClaimTypes.Role,
        };
    });

// External identity providers from the IdentityProviders section, held to the licence at start.
using (var bootLoggerFactory = LoggerFactory.Create(logging => logging.AddConsole()))
{
    var schemes = authentication.AddIdentityProviderPlugins(configuration, bootLoggerFactory.CreateLogger(typeof(IdentityProviderPlugins)));
    services.AddSingleton(new IdentityProviderSchemes(schemes));
}
services.AddHostedService<IdentityProviderLicenseGate>();

services.AddAuthorization(options =>
{
    // A bare RequireAuthorization accepts either the bearer/Identity pick or the OAuth session.
    options.DefaultPolicy = new AuthorizationPolicyBuilder(DynamicScheme, CookieAuthenticationDefaults.AuthenticationScheme)
        .RequireAuthenticatedUser()
        .Build();
    options.AddPulseAuthorizationPolicies();
});
if (!authEnabled)
    services.AddSingleton<IAuthorizationPolicyProvider, DisabledAuthProvider>();

// Licensing and the Portal link. Pulse is the Mediator: its own licence is read from the mirror, and
// it signs its own identity for the Portal.
services.AddSelravoMetrics();
services.AddSelravoMetricHistory();
services.AddSelravoLicensing(configuration, options =>
{
    options.Component = Component;
    options.InstanceIdProvider = sp => sp.GetRequiredService<IPulse>().Serial;
    options.Version = PulseVersion.AssemblyBuild;
});
services.AddPulseOwnLicenseCache();
services.AddPulsePortalIdentity();
services.AddSingleton<PortalSyncStatus>();
services.AddSingleton<IPortalSyncStatus>(sp => sp.GetRequiredService<PortalSyncStatus>());

// Gage, the LLM proxy.
services.AddPulseGage();
services.AddSingleton<PulseGageLicenseSource>();

// The agent runs on Gage models that Pulse resolves from its own catalogue, in process; it calls the
// Gage proxy as Pulse's own client.
var agentGage = PulseAgentGageOptions.FromConfiguration(configuration);
services.AddSingleton(agentGage);
services.AddSingleton<IGageCatalogSource, PulseInProcessGageCatalogSource>();
services.AddGageTokenProvider(agentGage.TokenEndpoint, agentGage.ClientId,
    sp => sp.GetRequiredService<IPulse>().Clients.GetAsync(agentGage.ClientId).GetAwaiter().GetResult()?.ClientSecret ?? "");
services.AddGageModelRegistry(configuration, GageSectionPaths.PulseRoot.Root, agentGage.ProxyEndpoint,
    GageCatalogPropagation.InProcess, authEnabled);
// The agent keeps its sessions under Data/Agent, as the other hosts do, not in the working directory.
var dataPath = SelravoPathResolver.Resolve(configuration["Data"], Component, "Data");
var uiMap = new UiMapOptions();
PulseUiMap.AddBuiltIn(uiMap);
services.AddSingleton(uiMap);
services.AddSelravoAgent(options => options.DataDirectory = Path.Combine(dataPath, "Agent"), GageSectionPaths.PulseRoot);
services.AddPulseAgentTools();
services.AddPulseAgentInterpreter();
services.AddSingleton<IAgentReadinessProbe, PulseAgentReadinessProbe>();
services.AddSelravoAgentApi();

// Component messages: buffered, then forwarded to the Portal.
services.AddSingleton<MessageForwardSignal>();
services.AddSingleton<MessageForwarder>();
services.AddSingleton<IMessageForwarderStatus>(sp => sp.GetRequiredService<MessageForwarder>());
services.AddHostedService(sp => sp.GetRequiredService<MessageForwarder>());
services.AddSingleton<IComponentDeclarationStatus, ComponentDeclarationStatus>();

services.AddSelravoLogStreaming();
services.AddSignalR();
services.AddEndpointsApiExplorer();
services.AddSwaggerGen(options => options.ConfigurePulseOpenApi());

services.AddHostedService<CacheSyncService>();
services.AddHostedService<PulseDiagnostics>();
services.AddHostedService<PulseUsageSampler>();
services.AddHostedService<GageUsageRetentionService>();
services.AddHostedService<GageCounterService>();

builder.AddSelravoConfigurationValidation();

var app = builder.Build();

// The stores open (and a first run seeds its clients, Administrator and Gage defaults) before the
// first request.
app.Services.GetRequiredService<IPulse>();

app.UseSwagger();
app.UseAuthentication();
app.UseAuthorization();

app.MapApp(configuration);
app.MapPulseEndpoints();
app.MapIdentityRevocationEndpoint();
app.MapGroup(PulseIssuer.AuthPath).MapAuthEndpoints();
app.MapClients();
app.MapUsers();
app.MapCA(configuration);
app.MapGage();
app.MapInstances(configuration);
app.MapMessages();
app.MapAuthSelfEndpoint();
app.MapAuthProbeEndpoint();
app.MapSignInEndpoint();
app.MapLinkableProvidersEndpoint();
app.MapExternalLoginEndpoint();
app.MapExternalCallbackEndpoint();
app.MapExternalInfoEndpoint();
app.MapExternalRegisterEndpoint();
app.ExternalLinkEndpoint();
app.MapUiHub();
app.MapHub<PulseHub>("/api/subscribe");
app.MapAgent();
app.MapPulseLogStream();

app.Run();

/// <summary>The program's entry point, visible to the in-process test host.</summary>
public partial class Program;
