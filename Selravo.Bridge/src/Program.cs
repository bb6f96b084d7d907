/*
 * Builds and runs the Bridge web host from top-level statements. It prepares two JSON
 * configuration files, settings and bridge, and layers the environment and command line over them.
 * It then sets up Serilog, registers the options, singletons and hosted services that make up the
 * bridge, and maps its endpoints. Several steps depend on order: the static logger is configured
 * before any plug-in deploys, and the plug-in supervisor is initialized before the app runs.
 */
using Microsoft.Extensions.Options;
using Selravo.Bridge;
using Selravo.Bridge.Api;
using Selravo.Bridge.App;
using Selravo.Bridge.Auth;
using Selravo.Bridge.Backfill;
using Selravo.Bridge.Configuration;
using Selravo.Bridge.Hubs;
using Selravo.Bridge.Infrastructure.Agent;
using Selravo.Bridge.Licensing;
using Selravo.Bridge.Migration;
using Selravo.Bridge.Plugins;
using Selravo.Core.API.PulseSetup;
using Selravo.Core.Agent;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Api;
using Selravo.Core.Agent.UiMap;
using Selravo.Core.Certificates;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Host;
using Selravo.Core.Host.Plugins;
using Selravo.Core.Licensing;
using Selravo.Core.Logging.Sinks;
using Selravo.Core.Metrics;
using Selravo.Portal.Client;
using Serilog;

const string Component = "Bridge";

var builder = WebApplication.CreateBuilder(args);
var environmentName = builder.Environment.EnvironmentName;

// settings.config and Config/bridge.config: composed from the embedded templates on a first
// start, migrated and topped up afterwards, then read as reloadable JSON sources below the
// environment and the command line, which a Starter uses to hand settings down.
var settingsDirectory = SelravoPathResolver.Resolve(builder.Configuration["Settings"], Component, "Settings");
var configDirectory = SelravoPathResolver.Resolve(builder.Configuration["Config"], Component, "Config");
// Settings are read from the embedded templates by file name. The bridge file also takes a
// folder-based template reader, top-up exclusions and a schema axis, none of which the settings
// file uses.
var preparedSettings = BridgeConfigurationBootstrap.Prepare(settingsDirectory, "settings", environmentName,
    fileName => BridgeConfigTemplates.Read(fileName), BridgeMigrationEngine.MigrateSettings);
var preparedBridges = BridgeConfigurationBootstrap.Prepare(configDirectory, "bridge", environmentName,
    BridgeConfigTemplates.ReaderFor(BridgeConfigTemplates.ConfigFolder), BridgeMigrationEngine.Migrate,
    BridgeConfigSchemas.TopUpExclusions, schemaAxis: BridgeConfigSchemas.Axis);
// The local function AddPrepared is declared at the end but is callable here. Both JSON sources
// are added before the environment and command line, and because later sources win, those two can
// override any file value.
AddPrepared(preparedSettings);
AddPrepared(preparedBridges);
builder.Configuration.AddEnvironmentVariables();
builder.Configuration.AddCommandLine(args);

var configuration = builder.Configuration;
// Resolved from the composed configuration, so the data and certificate folders can come from a
// file, the environment or the command line.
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
// The warnings were gathered before any logger existed, so they are written only now.
foreach (var warning in preparedSettings.Warnings.Concat(preparedBridges.Warnings))
    Log.Warning("{Warning}", warning);
AtlasClientFactory.ReportUnreadableMode(configuration, Log.Logger, preparedSettings.Path);

builder.AddStarterShutdownSignal();
builder.AddSelravoKestrelLimits();
builder.AddSelravoCertificateManagement(
    Path.Combine(certificatesPath, SelravoCertificateManager.GeneratedCertificateFileName), Component, preparedSettings.Path);
builder.AddBridgeAuth();

var services = builder.Services;

// Options: the Atlas endpoint and the egress queue (settings.config), the plug-in host's tuning.
services.Configure<BridgeOptions>(options =>
{
    configuration.GetSection("Atlas").Bind(options.Atlas);
    var queue = configuration.GetSection("Queue").Get<QueueSettings>();
    // The `is { } x` patterns leave a BridgeOptions default in place whenever the Queue section or
    // that key is absent.
    if (queue?.ChannelCapacity is { } capacity) options.ChannelCapacity = capacity;
    if (queue?.HeldRowsPerInstance is { } held) options.HeldRowsPerInstance = held;
    // The mode is parsed ignoring case. A missing or unparsable mode keeps the default and raises
    // no error.
    if (Enum.TryParse<BackpressureMode>(queue?.BackpressureMode, ignoreCase: true, out var mode)) options.BackpressureMode = mode;
});
services.Configure<PluginManagerOptions>(options =>
{
    configuration.GetSection("PluginManager").Bind(options);
    // Path.Combine returns the second argument unchanged when it is rooted, so an absolute
    // PluginsPath is kept and a relative one is placed under the application base directory.
    options.PluginsPath = Path.Combine(AppContext.BaseDirectory, options.PluginsPath);
});

// The bridge: its identity, its configuration, the plug-in supervisor, the Atlas link and the
// egress pump.
services.AddSingleton(sp => new BridgeInstance(sp.GetRequiredService<ILogger<BridgeInstance>>(), dataPath));
services.AddBridgeMigrationEngine();
services.AddSingleton(sp => new BridgeConfigWriter(preparedBridges.Path, sp.GetRequiredService<ILogger<BridgeConfigWriter>>(),
    BridgeConfigSchemas.CurrentVersionResolver(sp.GetServices<IPluginSchemaMigrations>())));
services.AddSingleton(sp => new HostSettingsWriter(preparedSettings.Path, sp.GetRequiredService<ILogger<HostSettingsWriter>>()));
services.AddSingleton<BridgeSupervisor>();
services.AddSingleton<BridgePluginService>();
services.AddSingleton<IAppPluginCatalog, BridgeAppPluginCatalog>();
services.AddSingleton<AtlasClientFactory>();
// The interface resolves to the same singleton instance, so the lookup client below shares that
// factory's TokenHandler.
services.AddSingleton<IAtlasClientFactory>(sp => sp.GetRequiredService<AtlasClientFactory>());
services.AddSingleton<IAtlasLookupClient>(sp => new AtlasLookupClient(configuration,
    sp.GetRequiredService<AtlasClientFactory>().TokenHandler, sp.GetRequiredService<ILogger<AtlasLookupClient>>()));
services.AddSingleton<BridgeAtlasLink>();
services.AddSingleton<IAtlasHubConnectionPool, AtlasHubConnectionPool>();
services.AddSingleton<EgressMetadataCache>();
services.AddSingleton<EgressMeter>();
services.AddSingleton(sp =>
{
    var options = sp.GetRequiredService<IOptions<BridgeOptions>>().Value;
    // IOptions<T>.Value is computed once, so the channel capacity and backpressure mode are fixed
    // when the dispatcher is first resolved and a reloaded settings file does not change them.
    return new EgressDispatcher(options.ChannelCapacity, options.BackpressureMode,
        sp.GetRequiredService<ILogger<EgressDispatcher>>(), sp.GetRequiredService<EgressMeter>());
});
services.AddSingleton<BackfillJobRegistry>();
services.AddSingleton<BridgeWorker>();
// Resolving the registered singleton means consumers of BridgeWorker get the instance that is
// actually running, not a second copy.
services.AddHostedService(sp => sp.GetRequiredService<BridgeWorker>());
services.AddSingleton<InstanceProjector>();
services.AddSingleton<StatusSnapshotBuilder>();
services.AddHostedService<BridgeHubService>();
services.AddHostedService<PluginFileWatcherHostedService>();

// Licensing and usage metering under the "Bridge" component.
services.AddSelravoMetrics();
// The serial is read from BridgeInstance through the provider each time the delegate is called, so
// it does not need to exist at registration time.
services.AddSelravoLicensing(configuration, Component, sp => sp.GetRequiredService<BridgeInstance>().Serial, BridgeVersion.AssemblyBuild);

// The agent, its Bridge tools and UI map, and the Gage host that supplies its models.
var uiMap = new UiMapOptions();
// The UI map is filled in before the container is built and then registered as a ready-made
// instance.
BridgeUiMap.AddBuiltIn(uiMap);
services.AddSingleton(uiMap);
services.AddSelravoAgent(options => options.DataDirectory = Path.Combine(dataPath, "Agent"), GageSectionPaths.UnderPulse);
services.AddSelravoGageHost(configuration, Component, "bridge.md");
services.AddSelravoAgentApi();
services.AddSingleton<IToolProvider, BridgeToolProvider>();
services.AddSingleton<IToolProvider, BridgeWriteToolProvider>();

services.AddSignalR();
services.AddProblemDetails();

builder.AddSelravoConfigurationValidation();

var app = builder.Build();

// The exception handler comes first so it catches failures from everything after it.
// Authentication must run before authorization.
app.UseExceptionHandler();
app.UseAuthentication();
app.UseAuthorization();

BridgeEndpoints.Map(app, configuration, preparedSettings.Path);
app.MapSelravoPulseSetup(configuration, Component, preparedSettings.Path);

// Plug-ins load and reconcile once the container is built.
await app.Services.GetRequiredService<BridgeSupervisor>().InitializeAsync(app.Lifetime.ApplicationStopping);

// Runs only after plug-in initialization has completed. A stop requested during that
// initialization reaches it through ApplicationStopping.
await app.RunUntilStoppedAsync();

void AddPrepared(PreparedConfigFile prepared)
{
    // A prepared file that carries in-memory JSON is added from memory. Otherwise the file is
    // required, so a missing file fails startup, and it reloads when changed.
    if (prepared.InMemoryJson is not null)
        BridgeConfigurationBootstrap.AddFromMemory(builder.Configuration, prepared);
    else
        builder.Configuration.AddJsonFile(prepared.Path, optional: false, reloadOnChange: true);
}

/// <summary>The program's entry point, visible to the in-process test host.</summary>
public partial class Program;
