/*
 * Starts the Historian web host. It finds the settings, data, logs and certificate folders, layers
 * settings.config under the environment and the command line, and registers the historian, live
 * push, licensing, metering, agent and API services. It then builds the app, sets up the request
 * pipeline and maps the HTTP, i3X, app, setup, agent and SignalR endpoints. Last, it runs until
 * the host stops.
 */
using Selravo.Core.API.PulseSetup;
using Selravo.Core.Agent;
using Selravo.Core.Agent.Api;
using Selravo.Core.Agent.UiMap;
using Selravo.Core.API.Compression;
using Selravo.Core.API.I3x.Subscriptions;
using Selravo.Core.Certificates;
using Selravo.Core.Configuration;
using Selravo.Core.Host;
using Selravo.Core.Metrics;
using Selravo.Core.Metrics.Storage;
using Selravo.Core.Query.Execution;
using Selravo.Historian;
using Selravo.Historian.Agent;
using Selravo.Historian.App;
using Selravo.Historian.Application.Licensing;
using Selravo.Historian.Auth;
using Selravo.Historian.Collectors;
using Selravo.Historian.Configuration;
using Selravo.Historian.Hosting;
using Selravo.Historian.I3X;
using Selravo.Historian.Infrastructure.Agent;
using Selravo.Historian.Infrastructure.Licensing;
using Selravo.Historian.Sse;
using Selravo.Portal.Client;
using Selravo.Storage;

// Passed to path resolution, certificate management, licensing, the Gage host and Pulse setup as
// this host's component name.
const string Component = "Historian";

var builder = WebApplication.CreateBuilder(args);

// settings.config: composed from the embedded templates on a first start, migrated afterwards. It
// sits below the environment and the command line, which a Starter uses to hand settings down.
var settingsDirectory = SelravoPathResolver.Resolve(builder.Configuration["Settings"], Component, "Settings");
// The Settings folder is read before settings.config is added as a source, so that file can't move
// itself.
var settingsFile = HistorianSettingsFile.EnsureFromEmbeddedTemplates(settingsDirectory, builder.Environment.EnvironmentName);
// When the composed settings weren't written to disk, they are loaded from memory and can't reload
// on edit. Otherwise the file must exist, and changes to it are picked up while running.
if (settingsFile.UnpersistedJson is { } unpersisted)
    builder.Configuration.AddJsonStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(unpersisted)));
else
    builder.Configuration.AddJsonFile(settingsFile.Path, optional: false, reloadOnChange: true);
// Sources added later win, so a command-line value overrides an environment variable, which
// overrides settings.config.
builder.Configuration.AddEnvironmentVariables();
builder.Configuration.AddCommandLine(args);

var configuration = builder.Configuration;
// These paths are resolved after all sources are added, so any layer can override them.
var dataPath = SelravoPathResolver.Resolve(configuration["Data"], Component, "Data");
var logsPath = SelravoPathResolver.Resolve(configuration["Logs"], Component, "Logs");
var certificatesPath = SelravoPathResolver.Resolve(configuration["Certificates"], Component, "Certificates");

builder.AddStarterShutdownSignal();
builder.AddSelravoKestrelLimits();
builder.AddSelravoCertificateManagement(
    Path.Combine(certificatesPath, SelravoCertificateManager.GeneratedCertificateFileName), Component, settingsFile.Path);
builder.AddHistorianAuth();
builder.AddPgWireServer();

var services = builder.Services;

// The historian: one instance serves IHistorian and runs the diagnostics loop as a hosted service.
services.AddMediatR(cfg => cfg.RegisterServicesFromAssembly(typeof(Historian).Assembly));
services.AddSingleton(TimeProvider.System);
services.AddSingleton<Historian>();
services.AddSingleton<IHistorian>(sp => sp.GetRequiredService<Historian>());
// Using the factory makes the hosted service the same Historian singleton that IHistorian returns,
// not a second instance.
services.AddHostedService(sp => sp.GetRequiredService<Historian>());
services.AddSingleton<IQueryFilter<TagInfo>, QueryFilter<TagInfo>>();

// Live push: wildcard matching, SignalR and SSE subscriptions, collector status, i3X subscriptions.
services.AddSingleton<IWildcardMatcher, WildcardMatcher>();
services.AddSingleton<SignalRSubscriptionManager>();
services.AddSingleton<ISseConnectionManager, SseConnectionManager>();
services.AddSingleton<CollectorRegistry>();
services.AddHostedService<CollectorStatusMonitor>();
// The options are read from configuration once, when the manager is built here.
services.AddSingleton(new I3xSubscriptionManager(I3xSubscriptionManager.ResolveOptions(configuration)));
// The sweeper interface returns that same manager instance.
services.AddSingleton<II3xSubscriptionSweeper>(sp => sp.GetRequiredService<I3xSubscriptionManager>());
services.AddHostedService<I3xSubscriptionReaper>();

// Licensing, metering and metric history (kept in a local dataset under the logs path).
services.AddSelravoMetrics();
// The serial is read from IHistorian only when licensing asks the container for it.
services.AddSelravoLicensing(configuration, Component, sp => sp.GetRequiredService<IHistorian>().Serial, HistorianVersion.AssemblyBuild);
services.AddSelravoMetricHistoryStorage(SelravoPathResolver.ResolveMetrics(logsPath));
services.AddSingleton<IHistorianLicenseGate, HistorianLicenseGate>();
services.AddSingleton<HistorianDatasetMeter>();
services.AddHostedService<HistorianThroughputMeter>();

// The agent, its Historian tools and UI map, and the Gage host that supplies its models.
var uiMap = new UiMapOptions();
// Built-in entries are added before the options object is registered, so every consumer sees them.
HistorianUiMap.AddBuiltIn(uiMap);
services.AddSingleton(uiMap);
services.AddSelravoAgent(options => options.DataDirectory = Path.Combine(dataPath, Historian.AgentDataFolderName), GageSectionPaths.UnderPulse);
services.AddSelravoGageHost(configuration, Component, "historian.md");
services.AddSelravoAgentApi();
services.AddHistorianAgentTools();

services.AddSignalR();
services.AddCors(options => options.AddPolicy("I3X", policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
services.AddEndpointsApiExplorer();
services.AddSwaggerGen(options => options.ConfigureHistorianOpenApi());
services.AddSelravoResponseCompression();
services.AddExceptionHandler<BodyParseExceptionHandler>();
services.AddProblemDetails();

builder.AddSelravoConfigurationValidation();

var app = builder.Build();

// The exception handler comes first, so it catches failures from everything after it.
app.UseExceptionHandler();
// Only paths that pass the compression policy go through the compression branch.
app.UseWhen(context => ResponseCompressionPolicy.ShouldCompress(context.Request.Path), branch => branch.UseResponseCompression());
app.UseCors();
// Authentication must run before authorization, so that authorization sees the signed-in user.
app.UseAuthentication();
app.UseAuthorization();
app.UseSwagger();
app.UseSwaggerUI(options =>
{
    // The Swagger UI offers two documents, one for the Historian API and one for the i3X API.
    options.SwaggerEndpoint("/swagger/v1/swagger.json", "Historian API");
    options.SwaggerEndpoint("/swagger/i3x/swagger.json", "i3X API");
});

HistorianEndpoints.Map(app, configuration);
app.MapI3X(configuration);
app.MapAppEndpoints(configuration);
app.MapSelravoPulseSetup(configuration, Component, settingsFile.Path);
app.MapUiHub(configuration);
app.MapAgent(configuration);
// SignalR subscriptions use this path, and the hub's auth requirement comes from configuration.
app.MapHub<HistorianHub>("/api/subscribe").RequireHistorianHubAuth(configuration);

await app.RunUntilStoppedAsync();

/// <summary>The program's entry point, visible to the in-process test host.</summary>
public partial class Program;
