using Selravo.Connect;
using Selravo.Connect.Activity;
using Selravo.Connect.App;
using Selravo.Connect.Auth;
using Selravo.Connect.Configuration;
using Selravo.Connect.Hubs;
using Selravo.Connect.Infrastructure.Agent;
using Selravo.Connect.Infrastructure.Mcp;
using Selravo.Connect.Plugins;
using Selravo.Core.API.PulseSetup;
using Selravo.Core.Activity;
using Selravo.Core.Agent;
using Selravo.Core.Agent.Api;
using Selravo.Core.Agent.UiMap;
using Selravo.Core.Certificates;
using Selravo.Core.Configuration;
using Selravo.Core.Host;
using Selravo.Core.Host.Plugins;
using Selravo.Core.Logging.Sinks;
using Selravo.Core.Logging.Streaming;
using Selravo.Core.Metrics;
using Selravo.Portal.Client;
using Serilog;

const string Component = "Connector";

var builder = WebApplication.CreateBuilder(args);
var environmentName = builder.Environment.EnvironmentName;

// settings.config, Config/connector.config and Config/atlas.config: composed from the embedded
// templates on a first start, migrated and topped up afterwards, then read as reloadable JSON
// sources below the environment and the command line, which a Starter uses to hand settings down.
var settingsDirectory = SelravoPathResolver.Resolve(builder.Configuration["Settings"], Component, "Settings");
var configDirectory = SelravoPathResolver.Resolve(builder.Configuration["Config"], Component, "Config");
AddPreparedFile(Path.Combine(settingsDirectory, ConnectorConfigTemplates.Settings), ConnectorConfigTemplates.Settings, null, null);
AddPreparedFile(Path.Combine(configDirectory, "connector.config"), ConnectorConfigTemplates.Connectors,
    ConnectorConfigBootstrap.NonDefaultAxesOf("connectors"), ConnectorConfigSchemas.Axis);
AddPreparedFile(Path.Combine(configDirectory, "atlas.config"), ConnectorConfigTemplates.Atlases,
    ConnectorConfigBootstrap.NonDefaultAxesOf("atlases"), null);
builder.Configuration.AddEnvironmentVariables();
builder.Configuration.AddCommandLine(args);

var configuration = builder.Configuration;
var dataPath = SelravoPathResolver.Resolve(configuration["Data"], Component, "Data");
var certificatesPath = SelravoPathResolver.Resolve(configuration["Certificates"], Component, "Certificates");

// Set before any plug-in deploys: each instance's logger factory is bound from Log.Logger.
Log.Logger = new LoggerConfiguration()
    .ReadFrom.Configuration(configuration)
    .Enrich.FromLogContext()
    .WriteTo.Console()
    .WriteTo.Sink(InMemoryPublishingSink.Instance)
    .CreateLogger();
builder.Services.AddSerilog();

builder.AddStarterShutdownSignal();
builder.AddSelravoKestrelLimits();
builder.AddSelravoCertificateManagement(
    Path.Combine(certificatesPath, SelravoCertificateManager.GeneratedCertificateFileName), Component, Path.Combine(settingsDirectory, ConnectorConfigTemplates.Settings));
builder.AddConnectorAuth();

var services = builder.Services;

services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblies(
    typeof(Program).Assembly, typeof(SelravoLogHub).Assembly, typeof(IActivityRecorder).Assembly));
services.AddSelravoActivity();
services.AddSingleton<IActivityBroadcaster, ConnectorActivityBroadcaster>();
services.AddSelravoLogStreaming(keys => keys.Key(ConnectorLogProperties.ConnectorId).Key(ConnectorLogProperties.ConnectorName));

// Options: the Atlas targets (atlas.config's `atlases`) and the plug-in host's tuning.
services.Configure<ConnectorOptions>(options => configuration.GetSection("atlases").Bind(options.Atlases));
services.Configure<PluginManagerOptions>(configuration.GetSection("PluginManager"));

// The connector: its identity, its configuration, the plug-in supervisor, and the Atlas link.
services.AddSingleton(sp => new ConnectorInstance(sp.GetRequiredService<ILogger<ConnectorInstance>>(), dataPath));
services.AddSingleton<ConfigService>();
services.AddSingleton<RouteActivityStore>();
services.AddSingleton<ConnectorSupervisor>();
services.AddSingleton<PluginService>();
services.AddSingleton<IAppPluginCatalog, ConnectAppPluginCatalog>();
services.AddSingleton<ConnectorWorker>();
services.AddHostedService(sp => sp.GetRequiredService<ConnectorWorker>());
services.AddSingleton<ConnectorAtlasLinks>();
services.AddHostedService<ConnectorHubService>();
services.AddHostedService<ConnectorDiagnostics>();
services.AddHostedService<PluginFileWatcherHostedService>();

// Licensing and usage metering under the "Connector" component.
services.AddSelravoMetrics();
services.AddSelravoLicensing(configuration, Component, sp => sp.GetRequiredService<ConnectorInstance>().Serial ?? "", ConnectorVersion.AssemblyBuild, "Connect");

// The agent, its connector tools and UI map, the Gage host that supplies its models, and MCP.
var uiMap = new UiMapOptions();
ConnectorUiMap.AddBuiltIn(uiMap);
services.AddSingleton(uiMap);
services.AddSelravoAgent(options => options.DataDirectory = Path.Combine(dataPath, "Agent"), GageSectionPaths.UnderPulse);
services.AddSelravoGageHost(configuration, "Connect", "connector.md");
services.AddSelravoAgentApi();
services.AddConnectorAgentTools();
services.AddConnectorMcpServer();

services.AddSignalR();
services.AddExceptionHandler<BodyParseExceptionHandler>();
services.AddProblemDetails();

builder.AddSelravoConfigurationValidation();

var app = builder.Build();

app.UseExceptionHandler();
app.UseAuthentication();
app.UseAuthorization();

ConnectorEndpoints.Map(app, configuration);
app.MapSelravoPulseSetup(configuration, "Connect", Path.Combine(settingsDirectory, ConnectorConfigTemplates.Settings));
app.MapUiHub(configuration);
app.MapAgent(configuration);
app.MapMcp("/mcp");

// Plug-ins load and reconcile once the container is built; the Atlas links follow the targets.
await app.Services.GetRequiredService<ConnectorSupervisor>().InitializeAsync(app.Lifetime.ApplicationStopping);
app.Services.GetRequiredService<ConnectorAtlasLinks>().Start();

await app.RunUntilStoppedAsync();

void AddPreparedFile(string path, string template, IReadOnlySet<string>? topUpExclusions, Selravo.Core.Configuration.Migration.SchemaAxis? schemaAxis)
{
    var prepared = ConnectorConfigBootstrap.Prepare(path, ConnectorConfigTemplates.For(template, environmentName),
        topUpExclusions: topUpExclusions, schemaAxis: schemaAxis);
    if (prepared.UnpersistedJson is { } unpersisted)
        builder.Configuration.AddJsonStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(unpersisted)));
    else
        builder.Configuration.AddJsonFile(prepared.Path, optional: false, reloadOnChange: true);
}

/// <summary>The program's entry point, visible to the in-process test host.</summary>
public partial class Program;
