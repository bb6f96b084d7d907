/*
 * Builds and runs the Atlas web host. It resolves the settings, config, data and certificate
 * folders, then sets up a Serilog logger and registers each service group in the container. After
 * building the app, it runs the startup auth check, state relocation and git setup, resolves the
 * event-driven singletons, and then adds middleware, endpoints and hubs. Configuration sources are
 * layered in the order they are added, so later sources override earlier ones for the same key.
 * The configPath and dataPath values computed near the top feed the options for persistence,
 * drafts, views, compiled records, the agent and the instance identity.
 */
using Microsoft.AspNetCore.SignalR;
using Selravo.Atlas;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Application.Licensing;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Agent;
using Selravo.Atlas.Infrastructure.Commissioning;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.Infrastructure.DataStore;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Licensing;
using Selravo.Atlas.Infrastructure.Mcp;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Reactor;
using Selravo.Atlas.Infrastructure.Sessions;
using Selravo.Atlas.Infrastructure.Views;
using Selravo.Atlas.Presentation.API;
using Selravo.Atlas.Presentation.API.Extensions;
using Selravo.Atlas.Presentation.API.I3x;
using Selravo.Atlas.Presentation.App;
using Selravo.Atlas.Presentation.Hubs;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.QueryEngine.Subscriptions;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Subscriptions;
using Selravo.Core.API.PulseSetup;
using Selravo.Core.Agent;
using Selravo.Core.Agent.Api;
using Selravo.Core.Agent.UiMap;
using Selravo.Core.API.I3x.Subscriptions;
using Selravo.Core.Certificates;
using Selravo.Core.Configuration;
using Selravo.Core.Host;
using Selravo.Core.Logging.Sinks;
using Selravo.Core.Logging.Streaming;
using Selravo.Core.Metrics;
using Selravo.Portal.Client;
using Serilog;

// The component name is passed to path resolution, certificate management, licensing, the Gage
// host and the Pulse setup endpoints.
const string Component = "Atlas";

var builder = WebApplication.CreateBuilder(args);

// settings.config: composed from the embedded template on a first start, migrated afterwards, then
// read as a reloadable JSON source below the environment and the command line (a Starter hands
// settings down on the command line).
var settingsDirectory = SelravoPathResolver.Resolve(builder.Configuration["Settings"], Component, "Settings");
// When the result carries JSON that was not persisted, that JSON is read from memory and there is
// no file to watch. Otherwise the file on disk is added with reload-on-change.
var settings = AtlasSettingsFile.EnsureFromEmbeddedTemplates(settingsDirectory, builder.Environment.EnvironmentName);
if (settings.UnpersistedJson is { } unpersisted)
    builder.Configuration.AddJsonStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(unpersisted)));
else
    builder.Configuration.AddJsonFile(settings.Path, optional: false, reloadOnChange: true);
builder.Configuration.AddEnvironmentVariables();
// The Config, Data and Certificates keys below are read after every source is added. For example,
// a command-line argument Data=D:\x therefore moves every runtime store.
builder.Configuration.AddCommandLine(args);

var configuration = builder.Configuration;
// The model lives in one git repository at the config root; runtime state goes to the Data folder.
var configPath = SelravoPathResolver.Resolve(configuration["Config"], Component, "Config");
var dataPath = SelravoPathResolver.Resolve(configuration["Data"], Component, "Data");
var certificatesPath = SelravoPathResolver.Resolve(configuration["Certificates"], Component, "Certificates");
// Both folders are created before any service that is pointed at them is resolved.
Directory.CreateDirectory(configPath);
Directory.CreateDirectory(dataPath);

// Sinks and levels come from configuration, read once here. Console output and the shared
// in-memory publishing sink are added in code on top of that.
Log.Logger = new LoggerConfiguration()
    .ReadFrom.Configuration(configuration)
    .Enrich.FromLogContext()
    .WriteTo.Console()
    .WriteTo.Sink(InMemoryPublishingSink.Instance)
    .CreateLogger();
// Routes framework logging through the static Serilog logger built just above.
builder.Services.AddSerilog();

builder.AddStarterShutdownSignal();
builder.AddSelravoKestrelLimits();
// The certificate path joins the Certificates folder with the generated certificate's file name.
builder.AddSelravoCertificateManagement(
    Path.Combine(certificatesPath, SelravoCertificateManager.GeneratedCertificateFileName), Component, settings.Path);
builder.AddAtlasAuth();

var services = builder.Services;

// Handlers are discovered in this assembly and in the assembly that holds SelravoLogHub.
services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblies(typeof(Program).Assembly, typeof(SelravoLogHub).Assembly));
services.AddSelravoLogStreaming();
services.AddSingleton(TimeProvider.System);

// Model repository, git, the v2 write path and its stores (runtime state under Data).
services.AddAtlasPersistence(options =>
{
    // All three roots point at the same folder, the single repository at the config root.
    options.DomainsRootPath = configPath;
    options.OntologyPath = configPath;
    options.SavePath = configPath;
});
services.AddGitServices();
// Bound once into a plain singleton, so the settings file's reload-on-change does not reach it. A
// missing section yields default options.
services.AddSingleton(configuration.GetSection(GitOptions.SectionName).Get<GitOptions>() ?? new GitOptions());
services.AddV2Services();
// Drafts and compiled world records share the Data root, while views get a Views subfolder.
services.Configure<DraftSessionOptions>(options => options.DataDirectory = dataPath);
services.Configure<ViewStoreOptions>(options => options.DataDirectory = Path.Combine(dataPath, "Views"));
services.Configure<CompiledWorldRecordStoreOptions>(options => options.DataDirectory = dataPath);
// Like GitOptions, these fall back to defaults when their section is absent and do not follow
// reloads.
services.AddSingleton(configuration.GetSection(CompilationOptions.SectionName).Get<CompilationOptions>() ?? new CompilationOptions());
services.AddSingleton(configuration.GetSection(LiveProjectionOptions.SectionName).Get<LiveProjectionOptions>() ?? new LiveProjectionOptions());
services.AddAtlasCommissioning();
services.Configure<I3xOptions>(configuration.GetSection(I3xOptions.SectionName));
services.AddSingleton<I3xSubscriptionStore>();
// Resolving the sweeper through the concrete store makes both registrations share one store
// instance instead of creating a second one.
services.AddSingleton<II3xSubscriptionSweeper>(sp => sp.GetRequiredService<I3xSubscriptionStore>());
services.AddHostedService<I3xSubscriptionReaper>();

// Connectors: Connect instances advertise over the connector hub and answer ranges and subscriptions.
services.AddSingleton<AtlasSessionId>();
services.AddSingleton<IConnectorRegistry, ConnectorRegistry>();
services.AddSingleton<IConnectorRegistryEvents, ConnectorRegistryEvents>();
services.AddSingleton<IConnectorSubscriptionDispatcher, ConnectorSubscriptionDispatcher>();
services.AddSingleton<IConnectorSubscriptionReceiver, ConnectorSubscriptionReceiver>();
services.AddSingleton<IConnectorSubscriptionLabels, ConnectorSubscriptionLabels>();
services.AddSingleton<IConnectorBackfillDispatcher, ConnectorBackfillDispatcher>();
services.AddSingleton<ConnectorSubscriptionOrchestrator>();
// The same forwarding pattern makes the orchestrator and its info interface one instance.
services.AddSingleton<IConnectorSubscriptionInfo>(sp => sp.GetRequiredService<ConnectorSubscriptionOrchestrator>());
services.AddSingleton<IExternalDataStore, ConnectorDataStore>();
services.AddSingleton<IBoundColumnWriter, BoundColumnWriter>();

// Values: the change bus, retrieval, and the hub's subscription machinery.
services.AddSingleton<IPropertyChangeBus, PropertyChangeBus>();
services.AddSingleton<IPropertyRetrievalServiceFactory, PropertyRetrievalServiceFactory>();
services.AddSingleton<IValueSubscriptionRegistry, ValueSubscriptionRegistry>();
services.AddSingleton<IValueSubscriptionResolver, ValueSubscriptionResolver>();
services.AddSingleton<IInstanceProjectionLifecycle, InstanceProjectionReactor>();
services.AddSingleton<IAtlasHubAuthorizer, PermissiveAtlasHubAuthorizer>();
services.AddSingleton<IRepositoryChangeNotifier, RepositoryChangePushNotifier>();
services.AddSingleton<IWorldConsumerCounts, WorldConsumerCounts>();
services.AddSingleton<IUserIdProvider, AtlasUserIdProvider>();
services.AddSingleton<CalculatedPropertyReactor>();
services.AddSingleton<ReferencePropertyReactor>();
services.AddSingleton<CompiledWorldRecordReactor>();
services.AddSingleton<WorldStatePushReactor>();

// Licensing: the gate, the counts it checks, the instance identity and usage metering.
services.AddSingleton(sp => new AtlasInstance(sp.GetRequiredService<ILogger<AtlasInstance>>(), dataPath));
services.AddSingleton<AtlasOntologyCounts>();
services.AddSingleton<IAtlasLicenseGate, AtlasLicenseGate>();
services.AddSingleton<AtlasInstanceUsageReactor>();
services.AddSingleton<AtlasTypeUsageReactor>();
services.AddSelravoMetrics();
// The serial is read from the AtlasInstance singleton through a delegate that takes the service
// provider.
services.AddSelravoLicensing(configuration, Component, sp => sp.GetRequiredService<AtlasInstance>().Serial, AtlasVersion.AssemblyBuild, Component);

// The agent, its Atlas tools and UI map, the Gage host that supplies its models, and MCP.
var uiMap = new UiMapOptions();
// The map is filled with the built-in entries before registration, so the container holds the
// populated instance.
AtlasUiMap.AddBuiltIn(uiMap);
services.AddSingleton(uiMap);
// Agent data goes to an Agent subfolder of Data.
services.AddSelravoAgent(options => options.DataDirectory = Path.Combine(dataPath, "Agent"), GageSectionPaths.UnderPulse);
services.AddSelravoGageHost(configuration, Component, "atlas.md");
services.AddSelravoAgentApi();
services.AddAtlasAgentTools();
services.AddAtlasMcpServer();

services.AddAtlasJsonOptions();
services.AddAtlasProblemDetails();
services.AddAtlasResponseCompression();
services.AddExceptionHandler<AtlasExceptionHandler>();
// The i3X routes carry their own CORS policy; the middleware applies it.
services.AddCors();
services.AddEndpointsApiExplorer();
services.AddSwaggerGen(options =>
{
    options.ConfigureAtlasOpenApi(builder.Environment.IsDevelopment());
    var xmlDocs = Path.Combine(AppContext.BaseDirectory, "Selravo.Atlas.xml");
    // XML comments are included only when the documentation file sits next to the binary. Swagger
    // still works without it.
    if (File.Exists(xmlDocs)) options.IncludeXmlComments(xmlDocs);
});
// These MessagePack serializer options apply to every hub mapped below, not only the connector
// hub.
services.AddSignalR().AddMessagePackProtocol(options => options.SerializerOptions = ConnectorMessagePackOptions.Options);

services.AddHostedService<AtlasValueReactor>();
services.AddHostedService<StartupAutoRecompileService>();
services.AddHostedService<AtlasDiagnostics>();

builder.AddSelravoConfigurationValidation();

var app = builder.Build();

// These steps run after Build and before the app starts listening. Because the git step is
// awaited, the repository exists before any request is served.
var logger = app.Services.GetRequiredService<ILogger<Program>>();
AuthExtensions.ValidateAtlasAuthAtStartup(configuration, logger, Component);
// Relocation runs before the repository is ensured at the config root.
ConfigRootStateRelocation.Run(logger, configPath, dataPath);
await AtlasStartupGit.EnsureRepositoryAsync(configPath, app.Services.GetRequiredService<IGitService>(), logger);

// Event-driven singletons attach to their events when created.
_ = app.Services.GetRequiredService<ConnectorSubscriptionOrchestrator>();
_ = app.Services.GetRequiredService<CalculatedPropertyReactor>();
_ = app.Services.GetRequiredService<ReferencePropertyReactor>();
_ = app.Services.GetRequiredService<CompiledWorldRecordReactor>();
_ = app.Services.GetRequiredService<WorldStatePushReactor>();
_ = app.Services.GetRequiredService<AtlasInstanceUsageReactor>();
_ = app.Services.GetRequiredService<AtlasTypeUsageReactor>();

// The exception handler comes first so that it wraps every later middleware and endpoint.
app.UseExceptionHandler();
app.UseAtlasRequestLogging();
app.UseAtlasResponseCompression();
app.UseSwagger();
app.UseSwaggerUI();
// CORS runs before authentication, and authentication must run before authorization so that the
// user is known when policies are checked.
app.UseCors();
app.UseAuthentication();
app.UseAuthorization();
app.UseRepositoryChangeOrigin();
app.UseSaveValidationHeader();

// Read once at startup. The four type mappers below take this flag, while the other mappers
// receive the configuration itself.
var authEnabled = configuration.IsAuthEnabled();
app.MapAppEndpoints(configuration);
app.MapSelravoPulseSetup(configuration, Component, settings.Path);
app.MapAppDomainsEndpoints(configuration);
app.MapAppDomainImportsEndpoints(configuration);
app.MapAppDomainWorldEndpoints(configuration);
app.MapAppDomainInstanceMapEndpoints(configuration);
app.MapAppLibraryEndpoints(configuration);
app.MapAppLibraryImportsEndpoints(configuration);
app.MapAppBranchEndpoints(configuration);
app.MapAppCommitEndpoints(configuration);
app.MapAppConnectorEndpoints(configuration);
app.MapAppInstanceEndpoints(configuration);
app.MapAppQueryEndpoints(configuration);
app.MapAppViewEndpoints(configuration);
app.MapAppWorldsCatalogEndpoints(configuration);
app.MapAppCardMetadataEndpoints(configuration);
app.MapAppCommissioningEndpoints(configuration);
app.MapAppHostSettingsEndpoints(configuration);
app.MapAppInstanceInfoEndpoints(configuration);
app.MapAppLogEndpoints(configuration);
app.MapDraftSessionAppEndpoints(configuration);
app.MapValidationAppEndpoints(configuration);
app.MapPropertyAppEndpoints(configuration);
app.MapRelationshipTypeAppEndpoints(configuration);
app.MapEntityTypeAppEndpoints(authEnabled);
app.MapDataTypeAppEndpoints(authEnabled);
app.MapEnumTypeAppEndpoints(authEnabled);
app.MapFunctionAppEndpoints(authEnabled);
app.MapV1MachinePlaneEndpoints(configuration);
app.MapI3xEndpoints(configuration);
app.MapAtlasMcp(configuration);
app.MapAgent(configuration);

// The hub route carries branch and domain as route values.
var atlasHub = app.MapHub<AtlasHub>("/hubs/v1/branches/{branch}/domains/{domain}/subscribe");
var connectorHub = app.MapHub<ConnectorHub>(ConnectorHubRoute.Path);
var appHub = app.MapHub<AtlasAppHub>("/app/subscribe");
// The HubAccess policy is attached to the three hubs only when auth is enabled. Otherwise they are
// mapped with no authorization requirement.
if (authEnabled)
{
    atlasHub.RequireAuthorization("HubAccess");
    connectorHub.RequireAuthorization("HubAccess");
    appHub.RequireAuthorization("HubAccess");
}

await app.RunUntilStoppedAsync();

/// <summary>The program's entry point, visible to the in-process test host.</summary>
public partial class Program;
