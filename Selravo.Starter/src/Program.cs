using System.Text.Json.Nodes;
using Selravo.Core.Activity;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;
using Selravo.Core.Logging.Sinks;
using Selravo.Core.Logging.Streaming;
using Selravo.Core.Metrics;
using Selravo.Starter;
using Selravo.Starter.Application.Logs;
using Selravo.Starter.Config.Migration;
using Selravo.Starter.Configuration;
using Selravo.Starter.Endpoints;
using Selravo.Starter.Hubs;
using Selravo.Starter.Services;
using Selravo.Starter.Services.Abstractions;
using Selravo.Starter.Services.Atlas;
using Selravo.Starter.Services.Bridge;
using Selravo.Starter.Services.Collector;
using Selravo.Starter.Services.Connect;
using Selravo.Starter.Services.Explorer;
using Selravo.Starter.Services.Historian;
using Selravo.Starter.Services.Pulse;
using Serilog;

var builder = WebApplication.CreateBuilder(args);
var environment = builder.Environment.EnvironmentName;

// settings.config (the Starter's own host settings): composed from the shipped template on first
// start, migrated, then read as a reloadable JSON source.
var settingsPath = StarterEndpoints.ResolveSettingsFilePath(builder.Configuration);
if (!File.Exists(settingsPath))
{
    var template = StarterConfigTemplates.For(StarterConfigTemplates.Settings, environment);
    Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
    ConfigFileWriter.WriteAtomic(settingsPath, ConfigurationComposer.Compose(template.BaseJson, template.OverlayJson!).Json);
}
else
{
    var migrated = SettingsDocument.Migrate(File.ReadAllText(settingsPath), new StarterSettings());
    if (migrated.Moved)
        ConfigFileWriter.WriteWithBackup(settingsPath, migrated.Json, migrated.VersionBefore);
}
builder.Configuration.AddJsonFile(settingsPath, optional: true, reloadOnChange: true);
// Command-line values stay on top of the settings file.
builder.Configuration.AddCommandLine(args);

IServiceModule[] modules =
[
    new HistorianModule(), new CollectorModule(), new ExplorerModule(), new PulseModule(),
    new AtlasModule(), new ConnectorModule(), new BridgeModule()
];
IReadOnlyList<IPluginSchemaMigrations> configMigrations =
[
    new HistorianConfigMigrations(), new CollectorConfigMigrations(), new ExplorerConfigMigrations(), new PulseConfigMigrations(),
    new AtlasConfigMigrations(), new ConnectorConfigMigrations(), new BridgeConfigMigrations()
];
var registry = new ServiceModuleRegistry(modules);

// services.config: on first start, the template with a default stack holding one enabled instance of
// every service whose program is found; then a reloadable JSON source that ConfigService watches.
var servicesPath = Path.Combine(StarterPaths.Resolve(builder.Configuration.GetValue<string>("Config"), "Config"), "services.config");
if (!File.Exists(servicesPath))
{
    var document = JsonNode.Parse(StarterConfigTemplates.ReadBase(StarterConfigTemplates.Services), documentOptions: ConfigurationJson.ReadOptions)!.AsObject();
    var stackId = StackId.New();
    document = DocumentProjection.AppendStack(document, stackId, DocumentProjection.DefaultStackName);
    foreach (var module in registry.All)
    {
        if (!File.Exists(LaunchHelpers.ResolveExePath(module.Launch)) || ServiceDefaultsBuilder.Seed(module.ConfigType) is not { } defaults)
            continue;
        var ids = DocumentProjection.ReadServices(document).Select(s => s.Id);
        document = DocumentProjection.AppendService(document, DocumentProjection.MintUniqueId(ids, ServiceId.New),
            module.DisplayName, module.TypeName, stackId, true, defaults);
    }
    VersionHeader.WriteDocumentVersion(document, ReleaseVersion.Current);
    Directory.CreateDirectory(Path.GetDirectoryName(servicesPath)!);
    ConfigFileWriter.WriteAtomic(servicesPath, document.ToJsonString(ConfigurationJson.WriteOptions));
}
builder.Configuration.AddJsonFile(servicesPath, optional: true, reloadOnChange: true);

Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Warning)
    .WriteTo.Console()
    .WriteTo.Sink(InMemoryPublishingSink.Instance)
    .CreateLogger();
builder.Services.AddSerilog();

builder.Services.AddSignalR();
builder.Services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblies(
    typeof(Program).Assembly, typeof(GetSelravoLogsQuery).Assembly, typeof(IActivityRecorder).Assembly));
builder.Services.AddSelravoActivity();
builder.Services.AddSingleton<IActivityBroadcaster, Selravo.Starter.Activity.StarterActivityBroadcaster>();
builder.Services.AddSelravoMetricHistory();
builder.Services.AddSelravoLogStreaming(keys => keys
    .Key(ServiceLogProperties.ServiceId).Key(ServiceLogProperties.ServiceName)
    .Key(ServiceLogProperties.StackId).Key(ServiceLogProperties.StackName));

builder.Services.AddSingleton(registry);
builder.Services.AddSingleton(configMigrations);
builder.Services.AddSingleton<ConfigService>();
builder.Services.AddSingleton<IDesiredServiceSet>(sp => sp.GetRequiredService<ConfigService>());
builder.Services.AddSingleton<Selravo.Starter.Win32.JobObjectHandle>();
builder.Services.AddSingleton<ServiceLogSink>();
builder.Services.AddSingleton<Service>();
builder.Services.AddSingleton<IService>(sp => sp.GetRequiredService<Service>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<Service>());

var app = builder.Build();

app.Map(app.Configuration);
app.MapHub<UiHub>(HubRoutes.App);
app.MapHub<SelravoLogHub>(StarterLogStream.HubRoute);
app.MapSelravoLogs(StarterLogStream.HistoryRoute);
app.MapSelravoActivity();

// The supervisor loop waits for this: children start once the Starter itself is up.
app.Lifetime.ApplicationStarted.Register(() => app.Services.GetRequiredService<IService>().MarkAsInitialized());
// Children are stopped while the host's services are still alive (their stops are recorded as activity).
app.Lifetime.ApplicationStopping.Register(() => app.Services.GetRequiredService<Service>().Dispose());

// The Bootstrap asks the Starter to stop with a line on stdin; end of input is no such request.
if (Console.IsInputRedirected)
    _ = Task.Run(async () =>
    {
        if (await Console.In.ReadLineAsync() is not null)
            app.Lifetime.StopApplication();
    });

app.Run();

/// <summary>The Starter's entry point (public for in-process tests).</summary>
public partial class Program;
