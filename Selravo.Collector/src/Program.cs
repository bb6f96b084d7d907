using Selravo.Collector;
using Selravo.Collector.Activity;
using Selravo.Collector.App;
using Selravo.Collector.Auth;
using Selravo.Collector.Configuration;
using Selravo.Collector.Hubs;
using Selravo.Collector.Infrastructure.Agent;
using Selravo.Collector.Infrastructure.Mcp;
using Selravo.Collector.Infrastructure.OpenApi;
using Selravo.Collector.Plugins;
using Selravo.Core.API.PulseSetup;
using Selravo.Core.Activity;
using Selravo.Core.Agent;
using Selravo.Core.Agent.Api;
using Selravo.Core.Agent.Tools;
using Selravo.Core.Agent.UiMap;
using Selravo.Core.Certificates;
using Selravo.Core.Configuration;
using Selravo.Core.Host;
using Selravo.Core.Host.Plugins;
using Selravo.Core.Logging.Streaming;
using Selravo.Core.Logging.Sinks;
using Selravo.Core.Metrics;
using Selravo.Core.Plugins;
using Selravo.Portal.Client;
using Serilog;

const string Component = "Collector";

var builder = WebApplication.CreateBuilder(args);
var assembly = typeof(ConfigService).Assembly;
var environmentSuffix = EmbeddedConfigTemplate.EnvironmentSuffix(builder.Environment);

EmbeddedConfigTemplate Template(string stem) =>
    EmbeddedConfigTemplate.Read(assembly, $"{assembly.GetName().Name}.{stem}", environmentSuffix);

// Adds a boot-time document: the file itself (reloadable), or its in-memory form when the file
// could not be written this boot.
void AddDocument(string path, params string?[] inMemory)
{
    if (inMemory.LastOrDefault(d => d is not null) is { } json)
        builder.Configuration.AddJsonStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)));
    else
        builder.Configuration.AddJsonFile(path, optional: true, reloadOnChange: true);
}

void Warn(string? warning)
{
    if (warning is not null) Console.Error.WriteLine(warning);
}

// settings.config: migrated, composed from the embedded templates on a first start, topped up.
var settingsPath = CollectorEndpoints.ResolveSettingsFilePath(builder.Configuration);
var settingsTemplate = Template("settings");
var settingsMigrated = CollectorConfigurationBootstrap.MigrateSettings(settingsPath);
var settingsComposed = CollectorConfigurationBootstrap.ComposeIfMissing(settingsPath, settingsTemplate.Base, settingsTemplate.Overlay ?? "");
var settingsToppedUp = CollectorConfigurationBootstrap.TopUp(settingsPath, settingsTemplate.Base, CollectorConfigurationBootstrap.TopUpExclusionsFor("settings"));
Warn(settingsMigrated.Warning); Warn(settingsComposed.Warning); Warn(settingsToppedUp.Warning);
AddDocument(settingsPath, settingsMigrated.InMemoryDocument, settingsComposed.InMemoryDocument, settingsToppedUp.InMemoryDocument);
builder.Configuration.AddEnvironmentVariables();
builder.Configuration.AddCommandLine(args);

var configuration = builder.Configuration;
var configPath = SelravoPathResolver.Resolve(configuration["Config"], Component, "Config");
var dataPath = SelravoPathResolver.Resolve(configuration["Data"], Component, "Data");
var logsPath = SelravoPathResolver.Resolve(configuration["Logs"], Component, "Logs");
var certificatesPath = SelravoPathResolver.Resolve(configuration["Certificates"], Component, "Certificates");
Directory.CreateDirectory(configPath);

// collectors.config and historians.config: a legacy single file is split, both are migrated as a
// linked pair, composed when missing, topped up, and read as reloadable sources.
LegacyConfigCoalescer.CoalesceIfNeeded(configPath);
CollectorsConfigMigration.RunLinkedPair(configPath, configuration["Pulse:Auth:ClientId"]);
foreach (var (stem, axis) in new[] { ("collectors", CollectorsConfigSchemas.Axis), ("historians", null) })
{
    var path = Path.Combine(configPath, $"{stem}.config");
    var template = Template(stem);
    var composed = CollectorConfigurationBootstrap.ComposeIfMissing(path, template.Base, template.Overlay ?? "", axis);
    var toppedUp = CollectorConfigurationBootstrap.TopUp(path, template.Base, CollectorConfigurationBootstrap.TopUpExclusionsFor(stem));
    Warn(composed.Warning); Warn(toppedUp.Warning);
    AddDocument(path, composed.InMemoryDocument, toppedUp.InMemoryDocument);
}
// Environment and command line stay on top of the documents read after them.
builder.Configuration.AddEnvironmentVariables();
builder.Configuration.AddCommandLine(args);

// Serilog feeds the live log stream; it is set before any plug-in deploys (their bound loggers read it).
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
    Path.Combine(certificatesPath, SelravoCertificateManager.GeneratedCertificateFileName), Component, settingsPath);
builder.AddCollectorAuth();

var services = builder.Services;

services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblies(
    assembly, typeof(GetSelravoLogsQuery).Assembly, typeof(IActivityRecorder).Assembly));
services.AddSignalR();
services.AddSelravoActivity();
services.AddSingleton<IActivityBroadcaster, CollectorActivityBroadcaster>();
services.AddSelravoLogStreaming(keys => keys
    .Key(CollectorLogProperties.InstanceId).Key(CollectorLogProperties.InstanceName));
services.AddMigrationEngine();

// Identity, licensing and metrics.
services.AddSingleton(sp => new CollectorInstanceIdentity(sp.GetRequiredService<ILogger<CollectorInstanceIdentity>>(), dataPath));
services.AddSelravoMetrics();
services.AddSelravoLicensing(configuration, Component, sp => sp.GetRequiredService<CollectorInstanceIdentity>().Serial, CollectorVersion.AssemblyBuild);

// Configuration, plug-ins and the collection pipeline.
services.AddSingleton<ConfigService>();
services.AddOptions<CollectorPluginHostOptions>().Configure(options =>
{
    if (!string.IsNullOrWhiteSpace(configuration["Plugins"])) options.PluginsPath = configuration["Plugins"]!;
});
services.AddSingleton<CollectorPluginHost>();
services.AddSingleton<PluginService>();
services.AddSingleton(_ => new PluginInstanceRegistry<CollectorInstance>(instance => instance.Module));
services.AddSingleton(_ => new PluginRuntimeStore());
services.AddSingleton<ICollectorDeployer>(sp =>
{
    var runtime = sp.GetRequiredService<PluginRuntimeStore>();
    var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
    var reporterLog = loggerFactory.CreateLogger<CollectorDeployer>();
    return new CollectorDeployer(
        sp.GetRequiredService<ILogger<CollectorDeployer>>(),
        sp.GetRequiredService<ConfigService>(),
        sp.GetRequiredService<CollectorPluginHost>(),
        sp.GetRequiredService<PluginInstanceRegistry<CollectorInstance>>(),
        loggerFactory,
        sp.GetRequiredService<MediatR.IMediator>(),
        dataPath,
        certificatesPath,
        deployTimeout: TimeSpan.FromSeconds(30),
        disposeGracePeriod: TimeSpan.FromSeconds(10),
        healthFor: id => new PluginHealthReporter(runtime, id, reporterLog),
        connectionFor: id => new PluginConnectionReporter(runtime, id, reporterLog));
});
services.AddSingleton<CollectorSupervisor>();
services.AddSingleton<CollectorHistorianLinks>();
services.AddSingleton<IAppPluginCatalog, CollectorAppPluginCatalog>();
services.AddHostedService<CollectorDiagnostics>();
services.AddHostedService<CollectorPluginFileWatcher>();

// The agent, its Collector tools and UI map, the Gage host that supplies its models, and MCP.
var uiMap = new UiMapOptions();
CollectorUiMap.AddBuiltIn(uiMap);
services.AddSingleton(uiMap);
services.AddSelravoAgent(options => options.DataDirectory = Path.Combine(dataPath, "Agent"), GageSectionPaths.UnderPulse);
services.AddSelravoGageHost(configuration, Component, "collector.md");
services.AddSelravoAgentApi();
services.AddSelravoGetLogsTool(logsPath);
services.AddCollectorAgentTools();
services.AddCollectorMcpServer();

services.AddOpenApi(options => options.ConfigureCollectorOpenApi());
services.AddExceptionHandler<BodyParseExceptionHandler>();
services.AddProblemDetails();

builder.AddSelravoConfigurationValidation();

var app = builder.Build();

// Plug-ins load before the supervisor is created: its constructor starts the reconcile loop.
await app.Services.GetRequiredService<CollectorPluginHost>().InitializeAsync(CancellationToken.None);
app.Services.GetRequiredService<CollectorSupervisor>();
app.Services.GetRequiredService<CollectorHistorianLinks>().Start();

app.UseExceptionHandler();
app.UseAuthentication();
app.UseAuthorization();

app.MapOpenApi();
CollectorEndpoints.Map(app, configuration);
app.MapSelravoPulseSetup(configuration, Component, settingsPath);
app.MapUiHub(configuration);
app.MapCollectorHub(configuration);
app.MapAgent(configuration);
app.MapCollectorMcp(configuration);

await app.RunUntilStoppedAsync();

/// <summary>The program's entry point, visible to the in-process test host.</summary>
public partial class Program;
